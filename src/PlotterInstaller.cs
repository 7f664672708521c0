/*
 * Copies a plotter configuration file and its companion PMP file, shipped in a Plotters folder
 * beside the running assembly. The targets are every folder named Plotters, in any letter case, at
 * any depth under a vendor folder in the user's roaming application data. InstalarPlotters checks
 * the sources and gathers targets through the recursive RecorrerParaPlotters. It then copies files
 * into each target without overwriting existing ones. All outcomes go into one InstallationResult.
 * Its Debug lines are also written to a log beside the assembly, but only when the run gets past
 * the early returns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace ALNOTRO
{
    public static class PlotterInstaller
    {
        private const string PC3_NAME = "PDF_ALNOTRO.pc3";
        private const string PMP_NAME = "PDF_ALNOTRO.pmp";
        private const string PC3_SOURCE_REL = @"Plotters\" + PC3_NAME;
        private const string PMP_SOURCE_REL = @"Plotters\PMP Files\" + PMP_NAME;
        private const string LOG_FILE = "PlotterInstaller_DebugLog.txt";

        /// <summary>
        /// Errors holds missing sources and copy failures, while problems met while walking folders
        /// go only to Debug.
        /// </summary>
        public class InstallationResult
        {
            public List<string> Success { get; } = new List<string>();
            public List<string> Errors { get; } = new List<string>();
            public List<string> Debug { get; } = new List<string>();
        }

        public static InstallationResult InstalarPlotters()
        {
            var result = new InstallationResult();

            string assemblyLocation;
            try
            {
                assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(assemblyLocation))
                    throw new Exception("No se pudo obtener el directorio de la DLL.");
            }
            catch (Exception ex)
            {
                result.Errors.Add("Fallo al obtener ruta base de la DLL: " + ex.Message);
                return result;
            }

            string pc3Source = Path.Combine(assemblyLocation, PC3_SOURCE_REL);
            string pmpSource = Path.Combine(assemblyLocation, PMP_SOURCE_REL);

            result.Debug.Add("Buscando archivo PC3 fuente: " + pc3Source);
            result.Debug.Add("Buscando archivo PMP fuente: " + pmpSource);

            if (!File.Exists(pc3Source))
                result.Errors.Add("[NO ENCONTRADO] PC3: " + pc3Source);

            if (!File.Exists(pmpSource))
                result.Errors.Add("[NO ENCONTRADO] PMP: " + pmpSource);

            // Both missing sources are reported before this return, so one run lists every absent
            // file; returning here skips the log.
            if (!File.Exists(pc3Source) || !File.Exists(pmpSource))
                return result;

            string autodeskRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
            if (!Directory.Exists(autodeskRoot))
            {
                result.Errors.Add("No existe: " + autodeskRoot);
                return result;
            }

            var plottersDirs = new List<string>();
            RecorrerParaPlotters(autodeskRoot, plottersDirs, result);

            // An empty list means no target folder was reachable, including when every listing
            // failed and was logged only in Debug.
            if (plottersDirs.Count == 0)
            {
                result.Errors.Add("NO se encontraron carpetas Plotters bajo: " + autodeskRoot);
                return result;
            }

            foreach (var pDir in plottersDirs)
            {
                // The try wraps one folder, so a failure there is recorded and the loop carries on
                // with the next folder.
                try
                {
                    string dstPC3 = Path.Combine(pDir, PC3_NAME);
                    // Existing files are left untouched and not reported, so a rerun adds only
                    // what is missing and never replaces an installed copy with a newer source.
                    if (!File.Exists(dstPC3))
                    {
                        File.Copy(pc3Source, dstPC3, false);
                        result.Success.Add("[OK] PC3 copiado a: " + dstPC3);
                    }

                    string pmpDir = Path.Combine(pDir, "PMP Files");
                    if (!Directory.Exists(pmpDir))
                        Directory.CreateDirectory(pmpDir);

                    string dstPMP = Path.Combine(pmpDir, PMP_NAME);
                    if (!File.Exists(dstPMP))
                    {
                        File.Copy(pmpSource, dstPMP, false);
                        result.Success.Add("[OK] PMP copiado a: " + dstPMP);
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add("[Error] En " + pDir + ": " + ex.Message);
                }
            }

            // Escribir log
            try
            {
                string logPath = Path.Combine(assemblyLocation, LOG_FILE);
                // Only Debug lines are logged, not Success or Errors, and a failed write is
                // swallowed so the result is still returned.
                File.WriteAllLines(logPath, result.Debug);
            }
            catch { /* no rompe si falla log */ }

            return result;
        }

        // Exploración amplia
        private static void RecorrerParaPlotters(string dir, List<string> resultDirs, InstallationResult result)
        {
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(sub);
                    // Recursion continues inside a matched folder too, so Plotters folders nested
                    // within one are collected as well.
                    if (name.Equals("Plotters", StringComparison.OrdinalIgnoreCase))
                    {
                        resultDirs.Add(sub);
                        result.Debug.Add("Detectada carpeta Plotters: " + sub);
                    }
                    RecorrerParaPlotters(sub, resultDirs, result);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the walk of this folder, including siblings not yet reached,
                // and leaves what was already collected in place.
                result.Debug.Add("[Error Recorrido] " + dir + ": " + ex.Message);
            }
        }
    }
}
