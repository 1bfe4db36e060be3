/*
 * Declares the enums and dispatch-only COM interfaces used to call the Windows Update Agent API,
 * whose type library ComAliasName names WUApiLib. Each interface is bound to its COM interface ID
 * by its Guid and marked InterfaceIsIDispatch, so calls go through IDispatch and declaration order
 * does not map to vtable slots. A session creates searchers, a search result yields an update
 * collection, and downloaders and installers act on such collections, while the service manager
 * registers update services. Enum values cross the boundary as integers and must keep the numbers
 * the COM side uses.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsAgent.Wsus
{
    #region Enums

    /// <summary>
    /// Values for IAutomaticUpdatesSettings.NotificationLevel, from 0 for not configured up to 4
    /// for scheduled installation.
    /// </summary>
    public enum AutomaticUpdatesNotificationLevel
    {
        aunlNotConfigured = 0,
        aunlDisabled = 1,
        aunlNotifyBeforeDownload = 2,
        aunlNotifyBeforeInstallation = 3,
        aunlScheduledInstallation = 4
    }

    /// <summary>
    /// 0 means every day; 1 to 7 stand for Sunday through Saturday, used together with
    /// ScheduledInstallationTime.
    /// </summary>
    public enum AutomaticUpdatesScheduledInstallationDay
    {
        ausidEveryDay = 0,
        ausidEverySunday = 1,
        ausidEveryMonday = 2,
        ausidEveryTuesday = 3,
        ausidEveryWednesday = 4,
        ausidEveryThursday = 5,
        ausidEveryFriday = 6,
        ausidEverySaturday = 7
    }

    /// <summary>
    /// Reported by IInstallationBehavior.RebootBehavior; Unspecified is -1, the only negative
    /// member.
    /// </summary>
    public enum InstallationRebootBehavior
    {
        NeverReboots = 0,
        AlwaysRequiresReboot = 1,
        CanRequestReboot = 2,
        Unspecified = -1
    }

    /// <summary>
    /// Shared by IDownloadResult and IInstallationResult. SucceededWithErrors (3) sits between
    /// Succeeded and Failed, so testing only for Succeeded does not count it.
    /// </summary>
    public enum OperationResultCode
    {
        NotStarted = 0,
        InProgress = 1,
        Succeeded = 2,
        SucceededWithErrors = 3,
        Failed = 4,
        Aborted = 5
    }

    /// <summary>
    /// Option for AddScanPackageService; 1 is the only value declared.
    /// </summary>
    public enum UpdateServiceOption
    {
        NonVolatileService = 1
    }

    /// <summary>
    /// Returned as IUpdateServiceRegistration.RegistrationState. Numbering starts at 1, so this
    /// enum's default value 0 matches no member.
    /// </summary>
    public enum UpdateServiceRegistrationState
    {
        NotRegistered = 1,
        RegistrationPending = 2,
        Registered = 3
    }

    /// <summary>
    /// Returned by IUpdate.Type; like the registration states it starts at 1.
    /// </summary>
    public enum UpdateType
    {
        Software = 1,
        Driver = 2
    }

    #endregion

    /// <summary>
    /// Reads and controls the Automatic Updates service; Settings returns the object that holds its
    /// schedule and notification level.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("673425BF-C082-4C7C-BDFD-569464B8E0CE"), ComVisible(false)]
    public interface IAutomaticUpdates
    {
        bool ServiceEnabled { get; }
        IAutomaticUpdatesSettings Settings { get; }
        void DetectNow();
        void EnableService();
        void Pause();
        void Resume();
        void ShowSettingsDialog();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("E7A4D634-7942-4DD9-A111-82228BA33901"), ComVisible(false)]
    public interface IAutomaticUpdatesResults
    {
        /// <summary>
        /// Explicit DispIds pin these two properties to fixed dispatch IDs. Both are typed object,
        /// so the caller receives whatever VARIANT the COM side returns, boxed, and must check its
        /// type before using it as a date.
        /// </summary>
        [DispId(1610743810)]
        object LastInstallationSuccessDate { get; }
        [DispId(1610743809)]
        object LastSearchSuccessDate { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("2EE48F22-AF3C-405F-8970-F71BE12EE9A2"), ComVisible(false)]
    public interface IAutomaticUpdatesSettings
    {
        /// <summary>
        /// ComAliasName records the COM enum this maps to; the value travels as an integer.
        /// </summary>
        [ComAliasName("WUApiLib.AutomaticUpdatesNotificationLevel")]
        AutomaticUpdatesNotificationLevel NotificationLevel { get; set; }
        bool ReadOnly { get; }
        bool Required { get; }
        [ComAliasName("WUApiLib.AutomaticUpdatesScheduledInstallationDay")]
        AutomaticUpdatesScheduledInstallationDay ScheduledInstallationDay { get; set; }
        int ScheduledInstallationTime { get; set; }
        void Refresh();
        void Save();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B"), ComVisible(false)]
    public interface ICategory
    {
        string Name { get; }
        string CategoryID { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37"), ComVisible(false)]
    public interface ICategoryCollection : IEnumerable
    {
        int Count { get; }
        ICategory this[int index] { get; }
        /// <summary>
        /// DispId -4 is the standard DISPID_NEWENUM. The new GetEnumerator hides IEnumerable's own,
        /// so foreach fetches the COM enumerator; the other collection interfaces below repeat this
        /// pattern.
        /// </summary>
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }
    
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("DAA4FDD0-4727-4DBE-A1E7-745DCA317144"), ComVisible(false)]
    public interface IDownloadResult
    {
        /// <summary>
        /// Only the overall outcome is declared; no per-update results are exposed here.
        /// </summary>
        OperationResultCode ResultCode { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("D9A59339-E245-4DBD-9686-4D5763E39624"), ComVisible(false)]
    public interface IInstallationBehavior
    {
        bool CanRequestUserInput { get; }
        InstallationRebootBehavior RebootBehavior { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("A43C56D6-7451-48D4-AF96-B6CD2D0D9B7A"), ComVisible(false)]
    public interface IInstallationResult
    {
        /// <summary>
        /// The raw HRESULT is kept as an int, so failure codes, which have the high bit set, read
        /// as negative numbers.
        /// </summary>
        int HResult { get; }
        OperationResultCode ResultCode { get; }
        /// <summary>
        /// Tells whether the installation needs a restart to finish.
        /// </summary>
        bool RebootRequired { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C"), ComVisible(false)]
    public interface ISearchResult
    {
        /// <summary>
        /// Updates matched by the criteria string passed to IUpdateSearcher.Search.
        /// </summary>
        IUpdateCollection Updates { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("23857E3C-02BA-44A3-9423-B1C900805F37"), ComVisible(false)]
    public interface IServiceManager
    {
        IUpdateService AddScanPackageService(string serviceName, string scanFileLocation, UpdateServiceOption flags);
        IUpdateService AddService(string serviceId, string authorizationCabPath);
        void RegisterServiceWithAU(string serviceId);
        void RemoveService(string serviceId);
        void SetOption(string optionName, string optionValue);
        void UnregisterServiceWithAU(string serviceId);
        IUpdateServiceCollection Services { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("0BB8531D-7E8D-424F-986C-A0B8F60A3E7B"), ComVisible(false)]
    public interface IServiceManager2 : IServiceManager
    {
        /// <summary>
        /// Flags is a plain int; WsusServiceManager passes its AddServiceFlag values cast to int.
        /// </summary>
        IUpdateServiceRegistration AddService2(string serviceId, int flags, string cabFile);
        IUpdateServiceRegistration QueryServiceRegistration(Guid serviceId);
        string ClientApplicationID {get; set ;}
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3"), ComVisible(false)]
    public interface IStringCollection : IEnumerable
    {
        int Count { get; }
        string this[int index] { get; }
        [DispId(-4)]
        new IEnumerator GetEnumerator();
        /// <summary>
        /// Add and Clear make this collection writable, unlike the category, history and service
        /// collections.
        /// </summary>
        void Add(string str);
        void Clear();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("6A92B07A-D821-4682-B423-5C805022CC4D"), ComVisible(false)]
    public interface IUpdate
    {
        string Description { get; }
        string SupportUrl { get; }
        string Title { get; }
        IUpdateIdentity Identity { get; }
        bool IsInstalled { get; }
        bool IsUninstallable { get; }
        bool IsHidden { get;set ;}
        bool IsDownloaded { get; set; }
        bool IsMandatory {get; set; }
        string MsrcSeverity { get; }
        DateTime LastDeploymentChangeTime { get; }
        /// <summary>
        /// Sizes are decimal rather than long, so convert them explicitly before byte arithmetic.
        /// </summary>
        decimal MaxDownloadSize { get; }
        UpdateType Type { get; }
        IInstallationBehavior InstallationBehavior { get; }
        IStringCollection KBArticleIDs { get; }
        ICategoryCollection Categories { get; }
        bool EulaAccepted { get; }
        void AcceptEula();
        IUpdateCollection BundledUpdates { get; }
        IUpdateDownloadContentCollection DownloadContents { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("144FE9B0-D23D-4A8B-8634-FB4457533B7A"), ComVisible(false)]
    public interface IUpdate2 : IUpdate
    {
        new string Title { get; }
        bool AutoSelectOnWebSites { get; }
        new IUpdateCollection BundledUpdates { get; }
        bool CanRequireSource { get; }
        new ICategoryCollection Categories { get; }
        /// <summary>
        /// Typed object, so like the Automatic Updates dates it must be type-checked before use.
        /// </summary>
        object Deadline { get; }
        bool DeltaCompressedContentAvailable { get; }
        bool DeltaCompressedContentPreferred { get; }
        new string Description { get; }
        new bool EulaAccepted { get; }
        string EulaText { get; }
        string HandlerID { get; }
        new IUpdateIdentity Identity { get; }
        new IInstallationBehavior InstallationBehavior { get; }
        bool IsBeta { get; }
        new bool IsDownloaded { get; }
        new bool IsHidden { get;set ;}
        new bool IsInstalled { get; }
        new bool IsMandatory { get; }
        new bool IsUninstallable { get; }
        IStringCollection Languages { get; }
        new DateTime LastDeploymentChangeTime { get; }
        new decimal MaxDownloadSize { get; }
        decimal MinDownloadSize { get; }
        IStringCollection MoreInfoUrls { get; }
        new string MsrcSeverity { get; }
        int RecommendedCpuSpeed { get; }
        int RecommendedHardDiskSpace { get; }
        int RecommendedMemory { get; }
        string ReleaseNotes { get; }
        IStringCollection SecurityBulletinIDs { get; }
        IStringCollection SupersededUpdateIDs { get; }
        new string SupportUrl { get; }
        [ComAliasName("WUApiLib.UpdateType")]
        new UpdateType Type { get; }
        string UninstallationNotes { get; }
        IInstallationBehavior UninstallationBehavior { get; }
        IStringCollection UninstallationSteps { get; }
        new IStringCollection KBArticleIDs { get; }
        new IUpdateDownloadContentCollection DownloadContents { get; }
        bool RebootRequired { get; }
        bool IsPresent { get; }
        IStringCollection CveIDs { get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        new void AcceptEula();
        /// <summary>
        /// The path is marshaled as a BSTR and, for CopyToCache, the file list as an
        /// IStringCollection interface pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CopyFromCache([In, MarshalAs(UnmanagedType.BStr)] string path, [In] bool toExtractCabFiles);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CopyToCache([In, MarshalAs(UnmanagedType.Interface)] IStringCollection pFiles);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("07F7438C-7709-4CA5-B518-91279288134E"), ComVisible(false)]
    public interface IUpdateCollection : IEnumerable
    {
        int Count { get; }
        IUpdate this[int index] { get; }
        [DispId(-4)]
        new IEnumerator GetEnumerator();
        long Add(IUpdate update);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("54A2CB2D-9A0C-48B6-8A50-9ABB69EE2D02"), ComVisible(false)]
    public interface IUpdateDownloadContent
    {
        string DownloadUrl { [MethodImpl(MethodImplOptions.InternalCall)]get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("BC5513C8-B3B8-4BF7-A4D4-361C0D8C88BA"), ComVisible(false)]
    public interface IUpdateDownloadContentCollection : IEnumerable
    {
        IUpdateDownloadContent this[[In] int index] { get; }
        int Count { [MethodImpl(MethodImplOptions.InternalCall)]get; }
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3"), ComVisible(false)]
    public interface IUpdateDownloader
    {
        /// <summary>
        /// Download acts on the collection assigned to Updates, so Updates must be set first; the
        /// same holds for IUpdateInstaller below.
        /// </summary>
        IUpdateCollection Updates { get; set; }
        IDownloadResult Download();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("BE56A644-AF0E-4E0E-A311-C1D8E695CBFF"), ComVisible(false)]
    public interface IUpdateHistoryEntry
    {
        DateTime Date { get; }
        string Description { get; }
        string SupportUrl { get; }
        string Title { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("A7F04F3C-A290-435B-AADF-A116C3357A5C"), ComVisible(false)]
    public interface IUpdateHistoryEntryCollection : IEnumerable
    {
        int Count { get; }
        IUpdateHistoryEntry this[int index] { get; }
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("46297823-9940-4C09-AED9-CD3EA6D05968"), ComVisible(false)]
    public interface IUpdateIdentity
    {
        string UpdateID { get; }
        /// <summary>
        /// UpdateID together with RevisionNumber identifies one revision of an update.
        /// </summary>
        long RevisionNumber { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("7B929C68-CCDC-4226-96B1-8724600B54C2"), ComVisible(false)]
    public interface IUpdateInstaller
    {
        IInstallationResult Install();
        /// <summary>
        /// Uses the same Updates collection as Install.
        /// </summary>
        IInstallationResult UnInstall();
        IUpdateCollection Updates { get; set; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA"), ComVisible(false)]
    public interface IUpdateSearcher
    {
        /// <summary>
        /// Pages through the history: startIndex is the first entry and Count is the number of
        /// entries requested.
        /// </summary>
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int Count);
        /// <summary>
        /// The criteria is a query string read by the COM side; Online chooses whether the search
        /// may go online.
        /// </summary>
        ISearchResult Search(string criteria);
        bool Online { get; set; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("76B3B17E-AED6-4DA5-85F0-83587F81ABE3"), ComVisible(false)]
    public interface IUpdateService
    {
        bool CanRegisterWithAU { get; }
        string ContentValidationCert { get; }
        DateTime ExpirationDate { get; }
        bool IsManaged { get; }
        string IsRegisteredWithAU { get; }
        bool IsScanPackageService { get; }
        DateTime IssueDate { get; }
        string Name { get; }
        bool OffersWindowsUpdates { get; }
        string RedirectUrls { get; }
        string ServiceID { get; }
        string ServiceUrl { get; }
        string SetupPrefix { get; }
    }
    /// <summary>
    /// Adds IsDefaultAUService; IUpdateServiceRegistration.Service returns this richer interface.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("1518B460-6518-4172-940F-C75883B24CEB"), ComVisible(false)]
    public interface IUpdateService2 : IUpdateService
    {
        bool IsDefaultAUService { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("9B0353AA-0E52-44FF-B8B0-1F7FA0437F88"), ComVisible(false)]
    public interface IUpdateServiceCollection : IEnumerable
    {
        int Count { get; }
        IUpdateService this[int index] { get; }
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("DDE02280-12B3-4E0B-937B-6747F6ACB286"), ComVisible(false)]
    public interface IUpdateServiceRegistration
    {
        /// <summary>
        /// Returned by AddService2 and QueryServiceRegistration. Check RegistrationState, which may
        /// be RegistrationPending, rather than assuming Registered.
        /// </summary>
        bool IsPendingRegistrationWithAU { get; }
        UpdateServiceRegistrationState RegistrationState { get; }
        IUpdateService2 Service { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("816858A4-260D-4260-933A-2585F1ABC76B"), ComVisible(false)]
    public interface IUpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
        /// <summary>
        /// This is the session's own client ID, separate from the one WsusServiceManager sets on
        /// the service manager.
        /// </summary>
        string ClientApplicationID { get; set; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("91CAF7B0-EB23-49ED-9937-C52D817F46F7"), ComVisible(false)]
    public interface IUpdateSession2 : IUpdateSession
    {
        int UserLocale { get; set; }
    }
}
