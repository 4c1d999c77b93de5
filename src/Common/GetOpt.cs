/*
 * Turns command-line switches into flags on a subclass. Each "-name" argument that matches one of
 * its public bool instance fields, in any letter case, sets that field to true. Any other argument
 * is logged and skipped.
 */
using System.Reflection;

namespace BrilaLix.hyperDroid.Common
{
    public class GetOpt
    {
        // -name sets the derived class's public bool field of that name to true
        public void Parse(string[] args)
        {
            foreach (string arg in args)
            {
                // TrimStart strips every leading dash, so "--IgnoreAgent" also matches. A bare
                // word with no dash can still find a field, which is why the next check tests for
                // the dash as well.
                FieldInfo field = GetType().GetField(arg.TrimStart('-'),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (!arg.StartsWith("-") || field == null || field.FieldType != typeof(bool))
                {
                    Logger.Info("GetOpt: ignoring unknown argument {0}", arg);
                    continue;
                }
                field.SetValue(this, true);
            }
        }
    }
}
