using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Xunit;

// The device stand-ins and some module state are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.Management.PSModule.Tests
{
    /// <summary>
    /// Runs a script in a new PowerShell with the built module imported, as a user does.
    /// </summary>
    public static class PowerShellHost
    {
        private static readonly string ModulePath = Path.Combine(AppContext.BaseDirectory, "Intel.Management.PSModule.dll");

        private static PowerShell Start(string script)
        {
            PowerShell ps = PowerShell.Create(InitialSessionState.CreateDefault2());
            ps.AddScript("Import-Module '" + ModulePath + "'").Invoke();
            ps.Commands.Clear();
            ps.AddScript(script);
            return ps;
        }

        /// <summary>
        /// The script's output; any error fails the test.
        /// </summary>
        public static Collection<PSObject> Run(string script)
        {
            using (PowerShell ps = Start(script))
            {
                Collection<PSObject> result = ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                    throw new InvalidOperationException(ps.Streams.Error[0].ToString(), ps.Streams.Error[0].Exception);
                return result;
            }
        }

        /// <summary>
        /// The message of the error the script ends in.
        /// </summary>
        public static string Error(string script)
        {
            using (PowerShell ps = Start(script))
            {
                try
                {
                    ps.Invoke();
                }
                catch (RuntimeException e)
                {
                    return e.Message;
                }
                Assert.NotEmpty(ps.Streams.Error);
                return ps.Streams.Error[0].ToString();
            }
        }
    }
}
