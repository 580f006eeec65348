/*
 * Restyles the list view, tree view, header and scroll bar windows under a root to the palette's
 * dark or normal Explorer theme. List views also get the surface colour for their background and
 * text background, and palette.Text for their text. It keeps no state, so it can be repeated for
 * every palette change.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.ServerManager.Host;
namespace RENDAREN.UI.WinForms
{
    internal static class NativeChildTheme
    {
        private delegate bool Callback(IntPtr window,IntPtr parameter);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent,Callback callback,IntPtr parameter);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window,StringBuilder name,int capacity);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
        [DllImport("uxtheme.dll", CharSet=CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window,string app,string id);
        /// <summary>
        /// Only descendants are enumerated, so the root itself is never restyled here.
        /// </summary>
        internal static void Apply(IntPtr root,HostPalette palette)
        {
            EnumChildWindows(root,delegate(IntPtr window,IntPtr ignored)
            {
                StringBuilder name=new StringBuilder(128);
                GetClassName(window,name,name.Capacity);
                // The class name is read into 128 characters; a longer name would be cut and match
                // none of the checks.
                if(name.ToString()=="SysListView32"){
                    SetWindowTheme(window,palette.IsDark?"DarkMode_Explorer":"Explorer",null);
                    int color=System.Drawing.ColorTranslator.ToWin32(palette.Surface);
                    // The surface colour goes out through two messages and palette.Text through a
                    // third.
                    SendMessage(window,0x1001,IntPtr.Zero,(IntPtr)color);
                    SendMessage(window,0x1026,IntPtr.Zero,(IntPtr)color);
                    SendMessage(window,0x1024,IntPtr.Zero,
                        (IntPtr)System.Drawing.ColorTranslator.ToWin32(palette.Text));
                }
                else if(name.ToString()=="SysTreeView32"||name.ToString()=="SysHeader32"
                    ||name.ToString()=="ScrollBar"){
                    SetWindowTheme(window,palette.IsDark?"DarkMode_Explorer":"Explorer",null);
                }
                // Returning true keeps the enumeration going over every descendant.
                return true;
            },IntPtr.Zero);
        }
    }
}
