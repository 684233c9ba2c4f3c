/*
 * Installs two crash loggers that append to crash_log.txt beside the executable, then opens the
 * SQLite database in the same folder as a static context. The rest of the UI uses that context
 * through App.DbContext, and it is disposed on exit.
 */
using System;
using System.IO;
using System.Windows;
using FineShift.Infrastructure.Data;

namespace FineShift.UI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Assigned only in OnStartup, so nothing may read it before startup has run.
        /// </summary>
        public static FineShiftDbContext DbContext { get; private set; } = null!;

        public static string DbPath { get; private set; } = string.Empty;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 標準例外ロギング（ファイル出力）
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // The write is wrapped so that a failed file write inside the crash handler cannot
                // raise a second exception.
                try
                {
                    var ex = args.ExceptionObject as Exception;
                    var message = ex?.ToString() ?? "Unknown Exception";
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt"),
                        $"[{DateTime.Now}] Unhandled: {message}\n");
                }
                catch { }
            };

            // This handler covers exceptions on the UI thread and, unlike the AppDomain one, can
            // mark them handled so the app keeps running.
            DispatcherUnhandledException += (s, args) =>
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt"),
                        $"[{DateTime.Now}] Dispatcher: {args.Exception}\n");
                    args.Handled = true; // 強制終了を防止してグレー画面を防ぐ
                }
                catch { }
            };

            // SQLite データベースパス
            DbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fineshift.db");
            DbContext = new FineShiftDbContext(DbPath);
            // Runs at startup so the database is ready before MainWindow's Loaded handler queries
            // Departments.
            DbContext.EnsureCreated();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DbContext?.Dispose();
            base.OnExit(e);
        }
    }
}
