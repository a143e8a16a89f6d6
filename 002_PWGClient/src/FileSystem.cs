/*
 * Routes file operations through a per-platform root folder. Configure detects the platform once
 * and, on Android, stores the Documents folder path from the visual's storage provider. Each
 * wrapper then joins the caller's relative path onto that root before calling System.IO.File.
 * Configure must run before any file call on Android, or paths resolve against an empty root.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Tabula.PWGClient
{
    internal static class FileSystem
    {
        /// <summary>
        /// None is the field's default value, so it means "not yet detected".
        /// </summary>
        public enum Platform
        {
            None,
            Windows,
            Android,
        }

        private static Platform platform;
        /// <summary>
        /// Stays empty on Windows, so Path.Combine returns the caller's path unchanged and files
        /// resolve relative to the working directory.
        /// </summary>
        private static string root_path = string.Empty;
        private static TopLevel toplevel;

        public static void Configure(Avalonia.Visual visual)
        {
            _check_platform();
            if (platform == Platform.Android)
            {
                toplevel = TopLevel.GetTopLevel(visual);
                // Blocks on the async folder lookup via Result, so Configure completes with
                // root_path already set.
                root_path = toplevel!.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents).Result.Path.AbsolutePath;
            }
        }

        private static void _check_platform()
        {
            // Detection runs once; later calls keep the cached platform.
            if (platform != Platform.None) { return; }

            // Any runtime identifier not containing the lowercase "android" is treated as Windows,
            // including other desktop identifiers.
            if (RuntimeInformation.RuntimeIdentifier.Contains("android"))
            {
                platform = Platform.Android;
            }
            else
            {
                platform = Platform.Windows;
            }
        }

        private static string _final_folder(string path)
        {
            // If path is already rooted, Path.Combine ignores root_path and returns path as is;
            // for example root "/docs" and "cfg.json" give "/docs/cfg.json".
            return Path.Combine(root_path, path);
        }

        /// <summary>
        /// Each wrapper only rewrites the path; exceptions and return values come straight from
        /// File.
        /// </summary>
        public static bool Exists(string path) { return File.Exists(_final_folder(path)); }
        public static void WriteAllText(string path, string contents) { File.WriteAllText(_final_folder(path), contents); }
        public static void WriteAllText(string path, string contents, System.Text.Encoding encoding) { File.WriteAllText(_final_folder(path), contents, encoding); }
        public static StreamWriter AppendText(string path) { return File.AppendText(_final_folder(path)); }
        public static void WriteAllBytes(string path, byte[] bytes) { File.WriteAllBytes(_final_folder(path), bytes); }
        public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken token = default) { return File.WriteAllBytesAsync(_final_folder(path), bytes, token); }
        public static string ReadAllText(string path) { return File.ReadAllText(_final_folder(path)); }
        public static string ReadAllText(string path, System.Text.Encoding encoding) { return File.ReadAllText(_final_folder(path), encoding); }
        public static byte[] ReadAllBytes(string path) { return File.ReadAllBytes(_final_folder(path)); }
        public static FileStream Create(string path) { return File.Create(_final_folder(path)); }
        public static StreamWriter CreateText(string path) { return File.CreateText(_final_folder(path)); }
        public static void Delete(string path) { File.Delete(_final_folder(path)); }
        public static FileStream Open(string path, FileMode mode) { return File.Open(_final_folder(path), mode); }
        public static FileStream Open(string path, FileMode mode, FileAccess access) { return File.Open(_final_folder(path), mode, access); }
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) { return File.Open(_final_folder(path), mode, access, share); }
        public static FileStream OpenRead(string path) { return File.OpenRead(_final_folder(path)); }
        public static FileStream OpenWrite(string path) { return File.OpenWrite(_final_folder(path)); }
        public static void Copy(string src, string dst, bool overwrite = false) { File.Copy(src, dst, overwrite); }

    }
}
