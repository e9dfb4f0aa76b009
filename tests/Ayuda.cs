using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The window tests share the process's current directory, environment and firma.json beside the
// test assembly, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ColorCarpetasDALTABEX.Tests
{
    internal static class Ayuda
    {
        /// <summary>A new empty folder under the temp folder.</summary>
        public static string CarpetaNueva()
        {
            string d = Path.Combine(Path.GetTempPath(), "color-carpetas-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Points the settings (~/.config under Mono) of this process at a new temp folder.</summary>
        public static string ConfiguracionNueva()
        {
            string d = CarpetaNueva();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(d, ".config"));
            return d;
        }

        /// <summary>Runs the built exe with mono, with <paramref name="casa"/> as HOME and working directory.</summary>
        public static int Ejecutar(string casa, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ColorCarpetasDALTABEX.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.WorkingDirectory = casa;
            psi.EnvironmentVariables["HOME"] = casa;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(casa, ".config");
            using (Process p = Process.Start(psi))
            {
                // An error message box would wait for a click: such a run fails here instead of hanging.
                if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("the program did not end: " + string.Join(" ", args)); }
                return p.ExitCode;
            }
        }

        /// <summary>The first control under <paramref name="padre"/> of type T that passes <paramref name="filtro"/>.</summary>
        public static T Buscar<T>(Control padre, Func<T, bool> filtro) where T : Control
        {
            foreach (Control c in padre.Controls)
            {
                T t = c as T;
                if (t != null && filtro(t)) return t;
                T dentro = Buscar(c, filtro);
                if (dentro != null) return dentro;
            }
            return null;
        }

        /// <summary>A click as the user makes it: through the control's own OnClick.</summary>
        public static void Pulsar(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }
    }
}
