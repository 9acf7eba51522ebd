using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MelneTro
{
    /// <summary>
    /// Der Eintrag im Senden-Untermenü.
    ///
    /// Die Verknüpfung nennt den Pfad zur exe.
    /// </summary>
    public static class SendenAn
    {
        /// <summary>
        /// This is also the file name of the shortcut. If it changes, a shortcut under the old name
        /// stays behind and Ziel returns null.
        /// </summary>
        public const string Name = "OneNote-Import (Belmeza)";

        public static string Pfad
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), Name + ".lnk"); }
        }

        /// <summary>Welche exe die Verknüpfung heute ruft, null wenn es sie nicht gibt, "" wenn sie sich nicht lesen lässt.</summary>
        public static string Ziel()
        {
            // Returns null when there is no shortcut and "" when it exists but cannot be read.
            if (!System.IO.File.Exists(Pfad)) return null;
            try
            {
                var link = (IShellLinkW)new ShellLinkKlasse();
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(Pfad, 0);
                // The target path is read into a buffer of 1024 characters.
                var sb = new StringBuilder(1024);
                link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>Legt die Verknüpfung an; eine vorhandene wird überschrieben.</summary>
        public static void Anlegen(string exe)
        {
            // IShellLinkW: Zeichenketten gehen als UTF-16 hinein.
            var link = (IShellLinkW)new ShellLinkKlasse();
            link.SetPath(exe);
            // The program starts with its own folder as the working directory.
            link.SetWorkingDirectory(System.IO.Path.GetDirectoryName(exe));
            link.SetDescription("PDFs als Seiten in OneNote einfügen, nach Thema gruppiert");
            // Uses the first icon inside the exe.
            link.SetIconLocation(exe, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(Pfad, true);
        }
    }

    /// <summary>Die Verknüpfung der Shell (ShellLink).</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLinkKlasse { }

    /// <summary>
    /// IShellLinkW in der Reihenfolge der Schnittstelle; was nicht gerufen wird, hält nur den Platz.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
        void GetIDList();
        void SetIDList();
        void GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory();
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments();
        void SetArguments();
        void GetHotkey();
        void SetHotkey();
        void GetShowCmd();
        void SetShowCmd();
        void GetIconLocation();
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath();
        void Resolve();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
