using System;
using System.Collections.Generic;
using System.IO;

namespace Shared.Contracts.Models
{
    /// <summary>
    /// <para>Shared Client kök dizini ve bağlı agent durum dosyası yolları.</para>
    /// </summary>
    public static class AbClientPaths
    {
        /// <summary>
        /// The root changes with the process: a service gets the machine-wide folder and an
        /// interactive user gets their own profile, unless the environment variable forces one.
        /// </summary>
        public static string AppDataAbRoot()
        {
            if (UseCommonAppData())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "JalriDex");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JalriDex");
        }

        /// <summary>
        /// Windows Service (LocalSystem): kullanıcı AppData’ya yanlış yerden yazınca panel/istemci
        /// aynı dosyayı okuyamıyor; ortak <c>%ProgramData%\JalriDex</c> varsayılandır.
        /// </summary>
        public static bool UseCommonAppData()
        {
            // Only 0/false/no and 1/true/yes are recognised; any other value falls through to the
            // default below.
            var env = Environment.GetEnvironmentVariable("JALRIDEX_USE_COMMON_APPDATA");
            if (!string.IsNullOrWhiteSpace(env))
            {
                env = env.Trim();
                if (env.Equals("0", StringComparison.OrdinalIgnoreCase)
                    || env.Equals("false", StringComparison.OrdinalIgnoreCase)
                    || env.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (env.Equals("1", StringComparison.OrdinalIgnoreCase)
                    || env.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || env.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Non-interactive processes such as Windows services default to the common folder.
            return !Environment.UserInteractive;
        }

        public static string ClientConfigPath()
            => Path.Combine(AppDataAbRoot(), "client_config.json");

        /// <summary>Servis tarafında standard client/panel/database_map dosyalarından ayrı ek görevler.</summary>
        public static string SchedulerTasksPath()
            => Path.Combine(AppDataAbRoot(), "scheduler_tasks.json");

        /// <summary>RUR-* — Geri yükleme: müşteri sunucusunda SQL (<c>mssqlserver</c>) görsel SVC’si için izinli geçici kök (servis/agent).</summary>
        public static string SqlRestoreScratchRoot()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JalriDex", "SqlRestoreTemp");

        /// <summary>
        /// When the environment variable is set, it replaces the whole file path, not just the
        /// folder.
        /// </summary>
        public static string LinkedBackupAgentsStatePath()
        {
            var env = Environment.GetEnvironmentVariable("JALRIDEX_LINKED_AGENTS_STATE_PATH");
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env.Trim();
            }

            // Otherwise the file follows AppDataAbRoot, so a service and a user session can
            // resolve different files.
            return Path.Combine(AppDataAbRoot(), "linked_backup_agents.json");
        }

        /// <summary>Lisans servis süreci (LocalService) yazar; client ortak ayna olarak okur.</summary>
        public static string SharedLicenseMirrorPath()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JalriDex", "License", "license_service_mirror.json");

        /// <summary>
        /// Geçmiş sürümlerde <c>JalriDex.Service</c> (LocalService) tarafından yazılan yollar; <c>DesktopClient</c>
        /// bunları okuyup ortak dizine taşıyana veya sıfırlamaya kadar yedek olarak kullanılır.
        /// </summary>
        public static IReadOnlyList<string> AllLicenseStorageDirectories()
            => new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalriDex", "License"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "License")
            };
    }
}
