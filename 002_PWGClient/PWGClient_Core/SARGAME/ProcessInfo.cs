using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace Tabula.PWG.SARGAME
{
    // The process-info file: a running module writes it when it is ready (listening) and removes it at exit,
    // the editor reads it to know which module runs and in which process.
    public class ProcessInfo
    {
        // The launcher passes the file's path to the module it starts through this environment variable
        public const string EnvironmentVariable = "SARGAME_PROCESS_INFO";

        static string _file_path;

        // Default: <LocalApplicationData>/sargame/process_info.json
        public static string FilePath
        {
            get
            {
                // The environment variable is read only while no path is set. The default used
                // when it is missing or empty is cached, and an assignment through the setter
                // overrides both.
                if (_file_path == null)
                    _file_path = Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (string.IsNullOrEmpty(_file_path))
                    _file_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "sargame", "process_info.json");
                return _file_path;
            }
            set { _file_path = value; }
        }

        public int process_id;
        public string process_name;     // "Unity" when the module runs inside the Unity editor
        public string module_name;      // the module id

        // Called by the module process itself
        public static void Write(string module_name)
        {
            var info = new ProcessInfo()
            {
                process_id = Environment.ProcessId,
                process_name = Process.GetCurrentProcess().ProcessName,
                module_name = module_name
            };
            // The folder is created so that the first write on a new machine does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(info, Formatting.Indented));
        }

        public static void Remove()
        {
            // Calling this when the file is already gone does nothing.
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }

        public Process GetProcess()
        {
            try
            {
                // An unknown id throws and is answered with null by the catch.
                var p = Process.GetProcessById(process_id);
                if (!p.HasExited)
                    return p;
                // The caller gets null, so the exited handle is released here.
                p.Dispose();
                return null;
            }
            catch
            {
                return null;
            }
        }

        public bool IsProcessAlive()
        {
            // The handle is released at once; only the answer is needed.
            using var p = GetProcess();
            return p != null;
        }
    }
}
