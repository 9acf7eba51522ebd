using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelneTro
{
    /// <summary>
    /// Der Ordner-Dialog der Shell: mehrere Ordner auf einmal, so wie der Explorer sie zeigt.
    /// </summary>
    public static class Ordnerwahl
    {
        private const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40, FOS_ALLOWMULTISELECT = 0x200;
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        private const int ABGEBROCHEN = unchecked((int)0x800704C7);

        /// <summary>Die vollen Pfade der gewählten Ordner, null wenn der Benutzer abbricht.</summary>
        public static string[] Zeigen(Window besitzer)
        {
            var dialog = (IFileOpenDialog)new FileOpenDialogKlasse();
            dialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_ALLOWMULTISELECT);
            dialog.SetTitle("Ordner wählen");

            int hr = dialog.Show(new WindowInteropHelper(besitzer).Handle);
            if (hr == ABGEBROCHEN) return null;
            Marshal.ThrowExceptionForHR(hr);

            IShellItemArray auswahl;
            dialog.GetResults(out auswahl);
            uint anzahl;
            auswahl.GetCount(out anzahl);
            var pfade = new string[anzahl];
            for (uint i = 0; i < anzahl; i++)
            {
                IShellItem eintrag;
                auswahl.GetItemAt(i, out eintrag);
                eintrag.GetDisplayName(SIGDN_FILESYSPATH, out pfade[i]);
            }
            return pfade;
        }

        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogKlasse { }

        // Die Schnittstellen in der Reihenfolge ihrer Einträge; was nicht gerufen wird, hält nur den Platz.
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr hwndOwner);
            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            void SetOptions(uint fos);
            void GetOptions();
            void SetDefaultFolder();
            void SetFolder();
            void GetFolder();
            void GetCurrentSelection();
            void SetFileName();
            void GetFileName();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel();
            void SetFileNameLabel();
            void GetResult();
            void AddPlace();
            void SetDefaultExtension();
            void Close();
            void SetClientGuid();
            void ClearClientData();
            void SetFilter();
            void GetResults(out IShellItemArray ppenum);
            void GetSelectedItems();
        }

        [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemArray
        {
            void BindToHandler();
            void GetPropertyStore();
            void GetPropertyDescriptionList();
            void GetAttributes();
            void GetCount(out uint pdwNumItems);
            void GetItemAt(uint dwIndex, out IShellItem ppsi);
            void EnumItems();
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            void GetAttributes();
            void Compare();
        }
    }
}
