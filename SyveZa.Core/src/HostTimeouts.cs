using System.Text.Json.Serialization.Metadata;

namespace SyveZa.Core;

public static class HostTimeouts {
    // Компонент: протокол GUI↔host, host.model — таймауты, backoff, разметка восстановлений.
    // Hello-таймаут расширен до 60с ТОЛЬКО до первого
    //   adapter_ready (первый запуск, драйвер грузится); после первого —
    //   прежний (Hello 10с).
    // Сервисный транспорт: до первого adapter_ready — тоже HelloFirstInstall;
    //   после — HelloService (hello) и ReadyService (готовность).
    public const int CleanupMaxRuns = 3;               // ≤3 прогона (cleanup.exe без флагов)
    public const int MaxRestarts = 3;                 // ≤3 быстрых npm-крашей, потом авария
    public const int ServiceMaxRestarts = 6;         // лимит рестартов сервисного оркестратора
    /// <summary>
    /// False, before the first adapter_ready, gives 60 s; true gives 10 s.
    /// </summary>
    public static TimeSpan HelloDeadline(bool adapterReadySeen) => adapterReadySeen ? Hello : HelloFirstInstall;
    /// <summary>Таймаут hello сервисного транспорта: после первого adapter_ready — HelloService; до первого ready — HelloFirstInstall.</summary>
    public static TimeSpan HelloDeadlineService(bool adapterReadySeen) => adapterReadySeen ? HelloService : HelloFirstInstall;
    /// <summary>Таймаут готовности сервисного транспорта: до первого ready —
    /// HelloFirstInstall; после первого adapter_ready — ReadyService.</summary>
    public static TimeSpan ReadyDeadlineService(bool adapterReadySeen) => adapterReadySeen ? ReadyService : HelloFirstInstall;
    /// <summary>
    /// 25 s covers 20 s of execution plus a 5 s margin.
    /// </summary>
    public static TimeSpan CleanupWait { get; } = TimeSpan.FromSeconds(25);    // cleanup.exe ≤ 20c исполнения + запас
    public static TimeSpan CloseInputWait { get; } = TimeSpan.FromSeconds(3.5);// сначала stdin, корректный исход
    public static TimeSpan StdoutDrainAfterExit { get; } = TimeSpan.FromSeconds(1); // доспуск хвоста stdout после кончины процесса
    public static TimeSpan StaleKillWait { get; } = TimeSpan.FromSeconds(2);   // taskkill /T /F
    /// <summary>Watchdog выключения завершает процесс сам, если ОС не дала сделать это.</summary>
    public static TimeSpan SessionEndingWait { get; } = TimeSpan.FromSeconds(3);
    public static TimeSpan Hello { get; } = TimeSpan.FromMilliseconds(10000); // hello последующих запусков
    public static TimeSpan HelloFirstInstall { get; } = TimeSpan.FromSeconds(60); // hello ДО первого adapter_ready
    public static TimeSpan RestartWindow { get; } = TimeSpan.FromMinutes(10);  // backoff: окно
    /// <summary>
    /// Holds three entries, the same as MaxRestarts; the first restart has no delay, then 1 s, then
    /// 3 s.
    /// </summary>
    public static IReadOnlyList<TimeSpan> RestartBackoff { get; } // backoff: задержки рестартов
        = Array.AsReadOnly(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3) });
    // --- сервисный транспорт ---
    public static TimeSpan ServiceScmPoll { get; } = TimeSpan.FromMilliseconds(250); // SCM-опрос и пауза между попытками подключения/первой строки
    public static TimeSpan ServiceRunningWait { get; } = TimeSpan.FromSeconds(20); // ожидание перехода старта в Running, s
    /// <summary>
    /// A 200 ms pause within the 5 s ceiling allows about 25 attempts.
    /// </summary>
    public static TimeSpan PipeAppearRetry { get; } = TimeSpan.FromMilliseconds(200); // пауза между отказами появления
    public static TimeSpan PipeAppearMax { get; } = TimeSpan.FromSeconds(5); // потолок ожидания появления после Running
    /// <summary>
    /// A 1 s slice under the 5 s ceiling gives at most about five busy waits.
    /// </summary>
    public static TimeSpan PipeBusyWaitSlice { get; } = TimeSpan.FromSeconds(1); // срез ожидания при ERROR_PIPE_BUSY
    public static TimeSpan PipeBusyMax { get; } = TimeSpan.FromSeconds(5); // потолок ERROR_PIPE_BUSY
    public static TimeSpan ServiceFirstLineWait { get; } = TimeSpan.FromSeconds(3); // первая строка ready/status
    /// <summary>Потолок тишины между любыми строками сервиса.</summary>
    public static TimeSpan ServiceLinkWatchdog { get; } = TimeSpan.FromSeconds(35);
    /// <summary>
    /// Five seconds above the 35 s watchdog, so the watchdog fires first.
    /// </summary>
    public static TimeSpan ServiceLinkGuard { get; } = TimeSpan.FromSeconds(40); // GUI-таймерная страховка — вторая линия поверх watchdog-а
    public static TimeSpan HelloService { get; } = TimeSpan.FromSeconds(15); // hello канала после первого ready
    public static TimeSpan ReadyService { get; } = TimeSpan.FromSeconds(20); // готовность после первого ready
    public static TimeSpan ServiceRestartWindow { get; } = TimeSpan.FromMinutes(10); // серии рестартов оркестратора
    /// <summary>
    /// Six entries, the same as ServiceMaxRestarts; together they add 60 s of delay, well inside
    /// the 10 min window.
    /// </summary>
    public static IReadOnlyList<TimeSpan> ServiceRestartBackoff { get; } // рестарты после падений оркестратора
        = Array.AsReadOnly(new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
                                   TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30) });
}
