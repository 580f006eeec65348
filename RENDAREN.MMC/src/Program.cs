using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CefSharp;
using CefSharp.WinForms;
using RENDAREN.Cli;
using RENDAREN.MMC.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Native;
using RENDAREN.UI.WinForms;
using RENDAREN.Theming;
using RENDAREN.MMC.Theming;
using RENDAREN.Licensing;
using TextForms;

namespace RENDAREN.MMC
{
    internal static class Program
    {
        [DllImport( "kernel32.dll", EntryPoint = "AttachConsole" )]
        private static extern bool AttachConsole( int processId );

        [STAThread]
        private static void Main( string[] args )
        {
            args = RendarenApplication.FilterArguments( args );

            // Launcher invokes the subprocess with the reserved leading `--__cefsubprocess`
            // flag, which contains '_' (invalid in a module id) and so cannot collide with the
            // user-facing `--snapin` argument.
            if( CefSubprocess.TryRun( args, out var subExit ) ) { Environment.Exit( subExit ); return; }

            // Headless automation must not initialize WinForms, CEF, or create
            // the Windows message pump.
            if( CliApplication.IsRequested( args ) )
            {
                ThemeResolver.ApplyLanguage();
                Environment.ExitCode = MmcCli.Run( args );
                return;
            }

            // Must run before any Control is created to let WinForms adapt to per-monitor DPI
            // (without it everything renders at the monitor it first appears on, blurry elsewhere).
            Application.SetHighDpiMode( HighDpiMode.PerMonitorV2 );

            var currentLicense = LicenseRuntime.CheckCurrentComponent();
            if( !currentLicense.Allowed )
            {
                using( RendarenApplication.Start() )
                {
                    ApplicationConfiguration.Initialize(); RendarenMessageBox.Show( LicenseRuntime.BlockedMessage( "RENDAREN.MMC" ), "RENDAREN.MMC", MessageBoxButtons.OK, MessageBoxIcon.Information );
                }
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += ( _, e ) =>
            {
                var ex = e.ExceptionObject as Exception;
                SnapInDiagnostics.Trace( $"Program: UNHANDLED exception on thread '{Thread.CurrentThread.Name}' (IsTerminating={e.IsTerminating}): " +
                                         ( ex != null ? $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}" : e.ExceptionObject?.ToString() ?? "(null)" ) );
            };

            // Hosted COM controls like MSChart require the process ActCtx to expose the
            // registration-free COMCTL32 v6 classes their managed wrappers expect.
            Win32.EnsureCommonControlsInitialized();
            if( !Debugger.IsAttached ) MfcCompatibilityShim.Install();

            // Headless mode (no UI): diagnose snap-in loading and write a log. Used to verify
            // that ActiveX dependencies (MSChart20Lib, ...) actually unblock a snap-in.
            if( args.Length >= 1 && args[0] == "--diag-load-snapin" )
            {
                if( args.Length < 2 ) throw new ArgumentException( Strings.Program_UsageDiagLoadSnapinNameOrClsidOutputFile );
                SnapInDiagnostics.RunLoadDiagnostic( args[1], args.Length > 2 ? args[2] : null );
                return;
            }

            // `pack` wraps a snap-in module + manifest into a portable .mmcx; `unpack` reverses it.
            if( args.Length >= 1 && ( args[0] == "pack" || args[0] == "unpack" ) )
            { Environment.Exit( RunMmcxCommand( args ) ); return; }

            // --tui forces the text runtime even when a desktop session is available.
            SnapInDiagnostics.EnableInteractiveTracingIfRequested();
            if( RendarenApplication.TerminalRequested )
            {
                using var tui = RendarenApplication.Start();
                ApplicationConfiguration.Initialize();
                RendarenApplication.RequireDesktop( title: "RENDAREN.MMC" );
                return;
            }

            // Desktop-only exception policy must be explicit: a console RENDAREN.MMC
            // command should have TextForms.TUI's default crash policy, while
            // this branch owns the WinForms message-loop policy intentionally.
            Application.SetUnhandledExceptionMode( UnhandledExceptionMode.CatchException );
            Application.ThreadException += ( _, e ) =>
                SnapInDiagnostics.Trace( $"Program: unhandled exception on the UI thread's message loop: {e.Exception.GetType().Name}: {e.Exception.Message}\n{e.Exception.StackTrace}" );

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += ( _, e ) =>
            {
                SnapInDiagnostics.Trace( $"Program: unobserved Task exception: {e.Exception.GetType().Name}: {e.Exception.Message}\n{e.Exception.StackTrace}" );
                e.SetObserved();
            };

            var cefSettings = new CefSettings
            {
                CommandLineArgsDisabled = true,
                RootCachePath = PrepareCefRootCachePath()
            };
            cefSettings.CefCommandLineArgs.Add( "do-not-de-elevate", "1" );
            if( !Cef.Initialize( cefSettings ) )
            {
                // HtmlView-based FX results in hosted snap-ins (those can't host a WinForms
                // UserControl) would then be unavailable; everything else works.
                SnapInDiagnostics.Trace( "Program: Cef.Initialize returned false - HtmlView-based FX result views will not be available." );
            }

            ThemeResolver.ApplyLanguage();
            using var session = RendarenApplication.Start();
            ApplicationConfiguration.Initialize();
            if( !RendarenPermissions.DemandModule( null, "rendaren.mmc", "RENDAREN.MMC" ) ) { if( Cef.IsInitialized == true ) Cef.Shutdown(); return; }

            AppTheme.InstallRenderer();

            PropertyChangeNotifications.Install();

            using( var form = new MainForm( args.Length >= 1 && !args[0].StartsWith( "--", StringComparison.Ordinal ) ? args[0] : null ) )
            {
                form.UseStandaloneChrome();
                RendarenApplication.Run( form );
            }
            if( Cef.IsInitialized == true ) Cef.Shutdown();
            // An IDE/sandbox default policy can keep an open TextForms session
            // alive after the desktop message loop exits. Close it explicitly.
            session.Dispose();
            Environment.Exit( 0 );
        }

        // ---- console/maintenance command implementations ----

        /// <summary><c>pack</c> wraps a snap-in module + manifest into a portable .mmcx;
        /// <c>unpack</c> extracts such a file into a directory.</summary>
        private static int RunMmcxCommand( string[] args )
        {
            if( OperatingSystem.IsWindows() ) AttachConsole( -1 ); // attach to the parent console; no-op if there is none (e.g. under WinForms)
            try
            {
                if( args.Length != 3 ) { Console.Error.WriteLine( Strings.Program_UsageControlpanelAppPackContentMxlFileMmcx ); Console.Error.WriteLine( Strings.Program_ControlpanelAppUnpackFileMmcxDirectory ); return 2; }
                if( args[ 0 ] == "pack" ) MmcxDocument.Pack( args[ 1 ], args[ 2 ] );
                else                      MmcxDocument.Unpack( args[ 1 ], args[ 2 ] );
                Console.WriteLine( $"{args[ 0 ]}: {args[ 1 ]} -> {args[ 2 ]}" );
                return 0;
            }
            catch( Exception e ) { Console.Error.WriteLine( string.Format( Strings.Program_Failed, args[ 0 ], e.Message ) ); return 1; }
        }

        /// <summary>Returns a process-owned CEF cache and reaps only sibling caches whose
        /// recorded process no longer exists. Never deletes the entire RENDAREN.MMC temp root: a simultaneously
        /// starting client owns its own distinctly named subdirectory and must keep using it.</summary>
        private static string PrepareCefRootCachePath()
        {
            string root = Path.Combine( Path.GetTempPath(), "RENDAREN.MMC" );
            try
            {
                if( Directory.Exists( root ) )
                    foreach( string dir in Directory.EnumerateDirectories( root, "cef-*" ) )
                        if( int.TryParse( Path.GetFileName( dir ).Substring( 4 ), out int pid ) && !IsRunning( pid ) )
                            try { Directory.Delete( dir, true ); } catch( Exception ex ) when( ex is IOException || ex is UnauthorizedAccessException ) { }
            }  // a busy/locked root is fine: leave it and get an isolated cache
            catch( Exception ex ) when( ex is IOException || ex is UnauthorizedAccessException ) { }
            string mine = Path.Combine( root, "cef-" + Environment.ProcessId );
            Directory.CreateDirectory( mine );
            return mine;
        }

        private static bool IsRunning( int pid )
        { try { using var p = Process.GetProcessById( pid ); return !p.HasExited; } catch( ArgumentException ) { return false; } catch( InvalidOperationException ) { return false; } }
    }
}
