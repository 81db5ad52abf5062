/*
 * Prevents two copies of this setup bundle from running at once by holding a named mutex for the
 * rest of the process. The Global name is tried first and the Local name only after access is
 * denied. If another process owns the mutex, a warning box is shown and the Burn engine is told to
 * quit; otherwise setup continues.
 */
using System.Runtime.InteropServices;
using WixToolset.BootstrapperApplicationApi;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// İkinci bir Burn sürecinin aynı anda çalışmasını adlandırılmış bir mutex ile engeller.
/// Önce <c>Global\\</c> ad denenir; erişim reddedilirse <c>Local\\</c> ada geçilir.
/// </summary>
internal static class SetupBundleSingleInstance
{
    /// <summary>
    /// The order matters: the second name is reached only after an UnauthorizedAccessException on
    /// the first.
    /// </summary>
    private static readonly string[] MutexNames =
    [
        @"Global\JalriDex.ControlCenter.BurnBundle.2bccaabc-6b08-410a-b323-af6ee8dbbbed",
        @"Local\JalriDex.ControlCenter.BurnBundle.2bccaabc-6b08-410a-b323-af6ee8dbbbed"
    ];

    /// <summary>
    /// The static field keeps the owned mutex referenced, and therefore held, until the process
    /// ends.
    /// </summary>
    private static Mutex? _lifetimeHold;

    /// <returns>
    /// <see langword="false"/>: başka bir süreç kilidi tutuyor; kullanıcı uyarıldı ve Burn kapatıldı;
    /// <see langword="true"/>: kilit alındı veya denetlenemedi (Burn devam eder).
    /// </returns>
    public static bool TryEnterOrQuitIfDuplicate(IEngine engine)
    {
        foreach (string name in MutexNames)
        {
            try
            {
                Mutex mutex = new(initiallyOwned: true, name, out bool createdNew);
                // When the mutex already exists, this call does not own it. A zero-timeout wait
                // takes it only if no other process holds it; otherwise this is a duplicate.
                if (!createdNew && !mutex.WaitOne(0))
                {
                    mutex.Dispose();
                    NotifyDuplicateAndQuit(engine);
                    return false;
                }

                _lifetimeHold = mutex;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (Exception ex)
            {
                BootstrapperTrace.Write($"SetupBundleSingleInstance: {ex}");
                // Any other failure is logged and setup proceeds, so a failed lock check does not
                // stop the installation.
                return true;
            }
        }

        // This is reached only when every name was denied, and setup then continues without a
        // lock.
        return true;
    }

    private static void NotifyDuplicateAndQuit(IEngine engine)
    {
        try
        {
            BootstrapperTrace.Write(
                "Duplicate Burn bootstrapper blocked (single-instance mutex held by another process). pid=" +
                Environment.ProcessId);
        }
        catch
        {
            /* ignore */
        }

        // Each step has its own try, so a failed trace or message box still lets the quit request
        // run.
        try
        {
            // Flags 0x30 and 0x40000 are the Win32 exclamation icon and the topmost-window style.
            MessageBox(
                IntPtr.Zero,
                "JalriDex Kurulumu zaten çalışıyor.\r\n\r\n" +
                "İkinci bir kurulum başlatmayın. Görev Yöneticisi’nde takılı kalan " +
                "\"BackupClient.Bootstrapper\" veya \"BackupPlatform.Setup.BootstrapperUi\" süreçlerini " +
                "sonlandırdıktan sonra tekrar deneyin.\r\n\r\n" +
                "Kilitli kurulum günlükleri: C:\\ProgramData\\BackupPlatform\\Logs\\Setup",
                "JalriDex Kurulumu",
                0x00000030 | 0x00040000);
        }
        catch
        {
            /* ignore */
        }

        try
        {
            engine.Quit(0);
        }
        catch
        {
            /* ignore */
        }
    }

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
}
