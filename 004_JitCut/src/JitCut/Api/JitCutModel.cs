/*
 * Data types exchanged with the REST service for a package, its shortcuts and its disk, plus a
 * helper deriving a second disk path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JitCut.Api
{
    public class JitCutModel
    {
        public JitCutModel()
        {
            Id = Guid.NewGuid().ToString();
        }

        public List<int> AllowedSessions { get; set; } = new List<int>();
        public string Id { get; set; }
        public string PackagePath { get; set; }
        public List<ShortCutInfo> Shortcuts { get; set; } = new List<ShortCutInfo>();
        public string VhdMountDir { get; set; }

        public string VhdPath { get; set; }
    }

    public static class JitCutModelExtension
    {
        /// <summary>
        /// Replaces every case-sensitive "VHDM" in the mount directory with "VHDW" and appends the
        /// disk's file name, e.g. "C:\VHDM\app" and "D:\d\app.vhdx" give "C:\VHDW\app\app.vhdx"; a
        /// null VhdMountDir throws.
        /// </summary>
        public static string GetChildVhdPath(this JitCutModel m)
        {
            return Path.Combine(m.VhdMountDir.Replace("VHDM", "VHDW"), Path.GetFileName(m.VhdPath) ?? "");
        }
    }

    public class ShortCutInfo
    {
        public string Arguments { get; set; }

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string IconLocation { get; set; } = "";

        public int IconIndex { get; set; }
        public string ShortcutLocation { get; set; }
        public string Target { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
