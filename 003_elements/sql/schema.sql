-- The back end's database tables (T-SQL), in their plainest working form: the tables and columns
-- that the code reads and writes, found from its SQL text and its row["column"] reads.
-- Each part keeps its tables in a block headed "-- <part>".

-- core
-- clsNextPermission.GetRolesFromDB: a user's roles per client
CREATE TABLE [cus_ClientsRelation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [user_id] uniqueidentifier NULL,
    [client_id] uniqueidentifier NULL,
    [role_id] uniqueidentifier NULL,
    [shoprole_id] uniqueidentifier NULL,
    [deliveriesrole_id] uniqueidentifier NULL,
    [tracesrole_id] uniqueidentifier NULL
);
CREATE TABLE [cus_ClientsRelationAD] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [user_id] uniqueidentifier NULL,
    [sLogin] nvarchar(255) NULL,
    [client_id] uniqueidentifier NULL,
    [role_id] uniqueidentifier NULL,
    [shoprole_id] uniqueidentifier NULL,
    [deliveriesrole_id] uniqueidentifier NULL,
    [tracesrole_id] uniqueidentifier NULL
);
-- clsStatus: a wizard's steps as name/value rows
CREATE TABLE [wiz_fastmeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [fastwrapperid] uniqueidentifier NULL,
    [name] nvarchar(255) NULL,
    [value] nvarchar(max) NULL
);
-- clsFileAction: the file-job queue of sync packages
CREATE TABLE [ele_SyncElements_Action] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [package_id] uniqueidentifier NULL,
    [sAction] nvarchar(50) NULL,
    [sStatus] nvarchar(50) NULL,
    [iPrio] int NULL,
    [dCreationDate] datetime NULL,
    [dLastModifiedDate] datetime NULL,
    [sReason] nvarchar(255) NULL,
    [sComputerName] nvarchar(255) NULL,
    [dStart] datetime NULL,
    [dEnd] datetime NULL
);
CREATE TABLE [ele_SyncElements] (
    [sIdentifier] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [workflow_id] uniqueidentifier NULL,
    [origin_id] uniqueidentifier NULL,
    [architecture_id] uniqueidentifier NULL,
    [sType] nvarchar(50) NULL,
    [sManufacturer] nvarchar(255) NULL,
    [sProductName] nvarchar(255) NULL,
    [sProductVersion] nvarchar(100) NULL,
    [dScan] datetime NULL
);
CREATE TABLE [ele_Dependency] (
    [dependency_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [package_id] uniqueidentifier NULL,
    [packagechild_id] uniqueidentifier NULL,
    [dependencytype_id] uniqueidentifier NULL
);
-- clsDB.WriteSysLog
CREATE TABLE [log_Main] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [dDateTime] datetime NULL,
    [severity] int NULL,
    [facility] int NULL,
    [message] nvarchar(max) NULL
);

-- rest
-- clsRESTCommand*: devices, tickets, settings, orders
CREATE TABLE [trc_Computer] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ClientId] uniqueidentifier NULL,
    [Name] nvarchar(255) NULL,
    [CreatedDate] datetime NULL,
    [LastPingDate] datetime NULL,
    [IPAddress] nvarchar(100) NULL,
    [Online] int NULL,
    [Deleted] bit NULL,
    [OperatingSystem] nvarchar(255) NULL,
    [ExactOS] nvarchar(255) NULL,
    [Architecture] nvarchar(50) NULL,
    [HasBattery] nvarchar(10) NULL,
    [PCModel] nvarchar(255) NULL,
    [PCManufacturer] nvarchar(255) NULL,
    [DeliveriesAgentVersion] nvarchar(50) NULL,
    [LastLoggedInUser] nvarchar(255) NULL,
    [MemoryBytes] bigint NULL
);
CREATE TABLE [trc_ComputerMeta] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [Name] nvarchar(255) NULL,
    [Value] nvarchar(max) NULL,
    [TimeWritten] datetime NULL
);
CREATE TABLE [pe_Token] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [objectid] uniqueidentifier NULL
);
CREATE TABLE [tic_ticket] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [ticketnumber] int NULL,
    [categorytype] nvarchar(50) NULL,
    [targettype] nvarchar(50) NULL,
    [targetvalue] nvarchar(255) NULL,
    [priority] int NULL,
    [status] int NULL,
    [assigneeid] uniqueidentifier NULL,
    [ownerid] uniqueidentifier NULL,
    [ownerlogin] nvarchar(255) NULL,
    [projectid] uniqueidentifier NULL,
    [phone] nvarchar(100) NULL,
    [description] nvarchar(max) NULL
);
CREATE TABLE [tic_Log] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ticketid] uniqueidentifier NULL,
    [userid] uniqueidentifier NULL,
    [dDateTime] datetime NULL,
    [sType] nvarchar(50) NULL,
    [sValue] nvarchar(max) NULL,
    [sComment] nvarchar(max) NULL
);
CREATE TABLE [tic_ticketmeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [TicketId] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
CREATE TABLE [cus_pe_General] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
CREATE TABLE [cus_General] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
CREATE TABLE [obk_SyncOrders] (
    [order_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [deploy_id] uniqueidentifier NULL,
    [language_id] uniqueidentifier NULL,
    [orderstatus_id] uniqueidentifier NULL,
    [sManufacturer] nvarchar(255) NULL,
    [sProductName] nvarchar(255) NULL,
    [sVersion] nvarchar(100) NULL,
    [iDeleted] int NULL,
    [sAppOwnerName] nvarchar(255) NULL,
    [sAppOwnerMail] nvarchar(255) NULL,
    [responsible_id] uniqueidentifier NULL,
    [dDateCreated] datetime NULL
);
CREATE TABLE [obk_CodeOrderStatus] (
    [orderstatus_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [iOrder] int NULL,
    [sTitle] nvarchar(255) NULL,
    [iUserVisible] int NULL
);
CREATE TABLE [obk_CustomFieldContent] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [order_id] uniqueidentifier NULL,
    [customfield_id] uniqueidentifier NULL,
    [sValue] nvarchar(max) NULL,
    [sSource] nvarchar(255) NULL
);
CREATE TABLE [obk_Clients_Meta] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
CREATE TABLE [obk_Log] (
    [log_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [order_id] uniqueidentifier NULL,
    [user_id] uniqueidentifier NULL,
    [dDate] datetime NULL,
    [sText] nvarchar(max) NULL
);
CREATE TABLE [obk_Guideline] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [title] nvarchar(255) NULL
);
CREATE TABLE [obk_GuidelineMeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [guidelineid] uniqueidentifier NULL,
    [name] nvarchar(255) NULL,
    [value] nvarchar(max) NULL
);

-- rest (further tables of the REST commands: tasks, software library, profiles, software lists,
-- clients, device clean-up, users and the audit log rules)
CREATE TABLE [pe_TaskReboot] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [CreatedDate] datetime NULL, [StartedDate] datetime NULL, [FinishedDate] datetime NULL, [RebootId] uniqueidentifier NULL);
CREATE TABLE [pe_TaskPatch] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [CreatedDate] datetime NULL, [StartedDate] datetime NULL, [FinishedDate] datetime NULL, [Type] nvarchar(50) NULL);
CREATE TABLE [pe_TaskDefender] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [CreatedDate] datetime NULL, [StartedDate] datetime NULL, [FinishedDate] datetime NULL, [Type] nvarchar(50) NULL);
CREATE TABLE [pe_TaskBackupRestore] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [CreatedDate] datetime NULL, [StartedDate] datetime NULL, [FinishedDate] datetime NULL, [Type] nvarchar(50) NULL);
CREATE TABLE [pe_TaskInstallUninstallRepair] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [Type] uniqueidentifier NULL, [DeployId] uniqueidentifier NULL, [CreatedDate] datetime NULL, [StartedDate] datetime NULL, [FinishDate] datetime NULL);
CREATE TABLE [pe_TaskDownload] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [pe_ScheduledTask] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ClientId] uniqueidentifier NULL, [TaskType] nvarchar(50) NULL, [TaskName] nvarchar(255) NULL, [TaskArguments] nvarchar(max) NULL, [ScheduleStart] datetime NULL, [RecurringMinutes] int NULL, [RecurringEvent] nvarchar(50) NULL, [UserInteraction] int NULL, [Active] int NULL, [FinalDate] datetime NULL, [EOLDate] datetime NULL);
CREATE TABLE [pe_ScheduledTaskTarget] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ScheduledTaskId] uniqueidentifier NULL, [TargetType] nvarchar(50) NULL, [TargetId] nvarchar(255) NULL);
CREATE TABLE [pe_schedule] ([schedule_id] uniqueidentifier NOT NULL PRIMARY KEY, [host_id] uniqueidentifier NULL, [task_id] uniqueidentifier NULL, [profile_id] uniqueidentifier NULL, [iActive] int NULL);
CREATE TABLE [pe_serveraction] ([serveraction_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [sAction] nvarchar(255) NULL, [sParameter] nvarchar(max) NULL, [dDateTime] datetime NULL);
CREATE TABLE [pe_staging] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [pe_ComputerPackagePart] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [OtherComputerId] uniqueidentifier NULL, [PackagePartId] uniqueidentifier NULL);
CREATE TABLE [pe_internalbackup] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [sShare] nvarchar(255) NULL, [sFileName] nvarchar(255) NULL, [iFileSize] bigint NULL, [dLastModified] datetime NULL);
CREATE TABLE [pe_Assignment] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [DeployId] uniqueidentifier NULL);
CREATE TABLE [pe_log] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [host_id] uniqueidentifier NULL);
CREATE TABLE [pe_meta] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [host_id] uniqueidentifier NULL);
CREATE TABLE [pe_nic] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [host_id] uniqueidentifier NULL, [macaddress] nvarchar(50) NULL);
CREATE TABLE [trc_FileImport] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawDriver] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [ClassGuid] nvarchar(255) NULL, [DeviceId] nvarchar(max) NULL, [Description] nvarchar(max) NULL, [PNPDeviceId] nvarchar(max) NULL, [Manufacturer] nvarchar(255) NULL);
CREATE TABLE [trc_rawEventLog] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawEventLogLastEventTime] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawHarddisk] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [IsSystemDrive] int NULL, [TotalBytes] bigint NULL, [FreeBytes] bigint NULL);
CREATE TABLE [trc_rawLocalGroup] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawLocalUser] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawUserOrGroup] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [LocalGroupId] uniqueidentifier NULL, [LocalUserId] uniqueidentifier NULL);
CREATE TABLE [trc_rawRegistry] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [Path] nvarchar(max) NULL, [Name] nvarchar(255) NULL, [Value] nvarchar(max) NULL);
CREATE TABLE [trc_rawSoftware] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_Error] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_JobHistory] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_wu_ComputerUpdates] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_wu_updateruns] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_wu_CustomerUpdates] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [CustomerID] uniqueidentifier NULL);
CREATE TABLE [trc_wu_UpdateInfoCustomer] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [CustomerID] uniqueidentifier NULL);
CREATE TABLE [trc_rawRunningProgram] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawFileOrFolder] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
CREATE TABLE [trc_rawTerminalSession] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [State] nvarchar(50) NULL, [UserName] nvarchar(255) NULL);
CREATE TABLE [cus_trc_RunningProgramOrService] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ClientId] uniqueidentifier NULL);
CREATE TABLE [cus_trc_RunningProgram] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [RunningProgramOrServiceId] uniqueidentifier NULL);
CREATE TABLE [cus_trc_RunningService] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [RunningProgramOrServiceId] uniqueidentifier NULL);
CREATE TABLE [pe_ProductivePackage] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ClientId] uniqueidentifier NULL);
CREATE TABLE [pe_ProductivePackagePart] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [PackageId] uniqueidentifier NULL);
CREATE TABLE [pe_Deploy] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [PackageId] uniqueidentifier NULL);
CREATE TABLE [pe_History] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [DeployId] uniqueidentifier NULL);
CREATE TABLE [pe_HistoryFinish] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [HistoryId] uniqueidentifier NULL);
CREATE TABLE [pe_Manufacturer] ([ManufacturerID] uniqueidentifier NOT NULL PRIMARY KEY, [ManufacturerTitle] nvarchar(255) NULL, [Deleted] int NULL);
CREATE TABLE [pe_Software] ([SoftwareID] uniqueidentifier NOT NULL PRIMARY KEY, [ManufacturerID] uniqueidentifier NULL, [Product] nvarchar(255) NULL, [Version] nvarchar(255) NULL, [SoftwareTypeID] uniqueidentifier NULL, [client_id] uniqueidentifier NULL, [OriginalSoftwareID] uniqueidentifier NULL);
CREATE TABLE [pe_Package] ([PackageID] uniqueidentifier NOT NULL PRIMARY KEY, [SoftwareID] uniqueidentifier NULL, [PackageTypeID] uniqueidentifier NULL, [ArchitectureID] uniqueidentifier NULL, [PackageComment] nvarchar(max) NULL, [Deleted] int NULL, [OriginalPackageID] uniqueidentifier NULL);
CREATE TABLE [pe_Release] ([ReleaseID] uniqueidentifier NOT NULL PRIMARY KEY, [PackageID] uniqueidentifier NULL, [ReleaseVersion] nvarchar(255) NULL, [ReleaseName] nvarchar(255) NULL, [ReleaseComment] nvarchar(max) NULL, [ReleaseOwner] nvarchar(255) NULL, [Deleted] int NULL, [ProductCode] nvarchar(255) NULL, [UninstallKey] nvarchar(255) NULL, [OriginalReleaseID] uniqueidentifier NULL);
CREATE TABLE [pe_DeployXML] ([DeployID] uniqueidentifier NOT NULL PRIMARY KEY, [ReleaseID] uniqueidentifier NULL, [sDeployXML] nvarchar(max) NULL, [sDeployComment] nvarchar(max) NULL, [Deleted] int NULL, [OriginalDeployID] uniqueidentifier NULL);
CREATE TABLE [pe_Profile] ([profile_id] uniqueidentifier NOT NULL PRIMARY KEY, [profiletitle] nvarchar(255) NULL, [client_id] uniqueidentifier NULL, [profiledescription] nvarchar(max) NULL, [osbaseid] uniqueidentifier NULL);
CREATE TABLE [pe_SoftwareGroup] ([softwaregroup_id] uniqueidentifier NOT NULL PRIMARY KEY, [sTitle] nvarchar(255) NULL, [client_id] uniqueidentifier NULL, [sDescription] nvarchar(max) NULL);
CREATE TABLE [pe_SoftwareGroupRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [softwaregroup_id] uniqueidentifier NULL, [profile_id] uniqueidentifier NULL, [iOrder] int NULL);
CREATE TABLE [pe_SoftwareGroupContent] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [softwaregroup_id] uniqueidentifier NULL, [deploy_id] uniqueidentifier NULL);
CREATE TABLE [cus_Clients] ([client_id] uniqueidentifier NOT NULL PRIMARY KEY, [sName] nvarchar(255) NULL, [sAddress] nvarchar(255) NULL, [sTown] nvarchar(255) NULL);
CREATE TABLE [ele_CodeDB] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [sName] nvarchar(255) NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [cus_CustomField] ([customfield_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [sName] nvarchar(255) NULL, [sType] nvarchar(50) NULL, [sSource] nvarchar(50) NULL);
CREATE TABLE [aspnet_Users] ([UserId] uniqueidentifier NOT NULL PRIMARY KEY, [UserName] nvarchar(255) NULL);
CREATE TABLE [log_MainMeta] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [LogId] uniqueidentifier NULL, [Name] nvarchar(255) NULL, [Value] nvarchar(max) NULL);
CREATE TABLE [log_rule] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ClientId] uniqueidentifier NULL, [LogTarget] uniqueidentifier NULL, [MessagePattern] nvarchar(max) NULL);
CREATE TABLE [log_target] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [TargetValue] nvarchar(max) NULL);
-- reports
-- Tables the reports read besides the ones above (inventory, hardware export).
CREATE TABLE [trc_rawWMI] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [WMIConfigId] uniqueidentifier NULL, [Name] nvarchar(max) NULL, [Value0] nvarchar(max) NULL, [Value1] nvarchar(max) NULL, [Value2] nvarchar(max) NULL, [Value3] nvarchar(max) NULL, [Value4] nvarchar(max) NULL, [Value5] nvarchar(max) NULL);
CREATE TABLE [cus_trc_WMIConfig] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Title3] nvarchar(255) NULL);
CREATE TABLE [trc_rawEDID] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [Manufacturer] nvarchar(255) NULL, [Model] nvarchar(255) NULL);
CREATE TABLE [trc_rawWLan] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [SSID] nvarchar(255) NULL, [SignalQuality] int NULL, [IsConnected] int NULL);
CREATE TABLE [pe_login] ([login_id] uniqueidentifier NOT NULL PRIMARY KEY, [sLogin] nvarchar(255) NULL, [sFriendlyName] nvarchar(255) NULL);
CREATE TABLE [pe_loginrelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [login_id] uniqueidentifier NULL, [host_id] uniqueidentifier NULL);
CREATE TABLE [pe_NetworkInterface] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [MacAdress] nvarchar(50) NULL);
CREATE TABLE [pe_NetworkInterfaceIPAddress] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [NetworkInterfaceId] uniqueidentifier NULL, [IPAddress] nvarchar(50) NULL, [Gateway] nvarchar(50) NULL);
CREATE TABLE [pe_printer] ([printer_id] uniqueidentifier NOT NULL PRIMARY KEY, [sPrinterName] nvarchar(255) NULL, [printerhardware_id] uniqueidentifier NULL, [PrinterType] nvarchar(50) NULL);
CREATE TABLE [pe_PrinterHardware] ([printerhardware_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [IPAddress] nvarchar(50) NULL, [HardwareDescription] nvarchar(255) NULL);
CREATE TABLE [pe_AgentVersion] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL);
CREATE TABLE [ud_ReleaseClient] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [agent_id] uniqueidentifier NULL, [isDefault] int NULL);
CREATE TABLE [ud_ReleaseComputer] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [computer_id] uniqueidentifier NULL, [agent_id] uniqueidentifier NULL);
CREATE TABLE [pe_osfamily] ([osfamily_id] uniqueidentifier NOT NULL PRIMARY KEY, [sFamilyTitle] nvarchar(255) NULL);
CREATE TABLE [pe_os] ([os_id] uniqueidentifier NOT NULL PRIMARY KEY, [osfamily_id] uniqueidentifier NULL, [ostitle] nvarchar(255) NULL, [oslongtitle] nvarchar(255) NULL, [order] int NULL);
CREATE TABLE [ele_SyncElements_Wrapper] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [child_id] uniqueidentifier NULL);
CREATE TABLE [ele_MSIProperty] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Property] nvarchar(255) NULL, [Value] nvarchar(max) NULL);
CREATE TABLE [ele_MSIFeature] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Feature] nvarchar(255) NULL, [Feature_Parent] nvarchar(255) NULL, [Title] nvarchar(255) NULL, [Description] nvarchar(max) NULL, [Display] int NULL, [Level] int NULL, [Attributes] int NULL);
ALTER TABLE [ele_MSIProperty] ADD [sIDGuid] uniqueidentifier NULL;
-- package analysis (clsReport, clsReports): packages, their crawl and MSI tables, checks, collisions, shims, complexity
CREATE TABLE [ele_SyncElements_CrawlerHelper] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [share_id] uniqueidentifier NULL, [sFullFileName] nvarchar(max) NULL);
CREATE TABLE [ele_SyncElements_Meta] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sName] nvarchar(255) NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [ele_SyncElements_Language] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [language_id] uniqueidentifier NULL);
CREATE TABLE [ele_SyncShares_ScanFile] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [FullName] nvarchar(400) NULL, [sCompressedPath] nvarchar(400) NULL, [Deleted] bit NULL);
CREATE TABLE [ele_CodeLanguage] ([language_id] uniqueidentifier NOT NULL PRIMARY KEY, [sLanguage] nvarchar(255) NULL);
CREATE TABLE [ele_CodePackageType] ([sType] nvarchar(50) NOT NULL PRIMARY KEY, [sTypeDescription] nvarchar(255) NULL, [iPackage] int NULL, [iOS] int NULL, [iMSI] int NULL);
CREATE TABLE [ele_CodeArchitecture] ([architecture_id] uniqueidentifier NOT NULL PRIMARY KEY, [sArchitectureTitle] nvarchar(255) NULL);
CREATE TABLE [ele_CodeWorkflow] ([workflow_id] uniqueidentifier NOT NULL PRIMARY KEY, [iOrder] int NULL, [sStatusTitle] nvarchar(255) NULL, [sImage] nvarchar(255) NULL);
CREATE TABLE [cus_CodeWorkflow] ([customworkflow_id] uniqueidentifier NOT NULL PRIMARY KEY, [sStatusTitle] nvarchar(255) NULL, [sImage] nvarchar(255) NULL);
CREATE TABLE [cus_Origin] ([origin_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [sOriginTitle] nvarchar(255) NULL, [sDescription] nvarchar(max) NULL, [sImage] nvarchar(255) NULL);
CREATE TABLE [cus_Groups] ([group_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [sGroupTitle] nvarchar(255) NULL, [sColor] nvarchar(50) NULL, [iCollisionLevel] int NULL);
CREATE TABLE [cus_GroupsRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [group_id] uniqueidentifier NULL, [package_id] uniqueidentifier NULL);
CREATE TABLE [cus_CustomFieldContent] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [customfield_id] uniqueidentifier NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [cus_CustomComplexity] ([customcomplexity_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [iOrder] int NULL, [sComplexityTitle] nvarchar(255) NULL, [iQuantity] int NULL, [sEasyTitle] nvarchar(255) NULL, [sMediumTitle] nvarchar(255) NULL, [sHighTitle] nvarchar(255) NULL);
CREATE TABLE [cus_CustomComplexityContent] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [customcomplexity_id] uniqueidentifier NULL, [package_id] uniqueidentifier NULL, [iSeverity] int NULL);
CREATE TABLE [cus_Attachement] ([attachement_id] uniqueidentifier NOT NULL PRIMARY KEY, [attachementtype_id] uniqueidentifier NULL, [package_id] uniqueidentifier NULL, [sFileName] nvarchar(255) NULL);
CREATE TABLE [cus_Comment] ([comment_id] uniqueidentifier NOT NULL PRIMARY KEY, [commenttype_id] uniqueidentifier NULL, [package_id] uniqueidentifier NULL, [user_id] uniqueidentifier NULL, [iIsPublic] int NULL, [dDateTime] datetime NULL);
CREATE TABLE [ele_CodeError] ([error_id] uniqueidentifier NOT NULL PRIMARY KEY, [sTitle] nvarchar(400) NULL, [iPriority] int NULL, [sDescription] nvarchar(2048) NULL, [iIsRepairable] int NULL);
CREATE TABLE [cus_Error] ([error_id] uniqueidentifier NOT NULL PRIMARY KEY, [sTitle] nvarchar(400) NULL, [iPriority] int NULL);
CREATE TABLE [ele_AnalyzeLog] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [error_id] uniqueidentifier NULL, [sForeignTable] nvarchar(255) NULL, [sRowTitle] nvarchar(255) NULL, [sOldValue] nvarchar(max) NULL);
CREATE TABLE [cus_OriginErrorRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [origin_id] uniqueidentifier NULL, [error_id] uniqueidentifier NULL, [iDisabled] int NULL);
CREATE TABLE [ele_CodeExclusionList] ([exclusion_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [package_id] uniqueidentifier NULL, [sResource] nvarchar(50) NULL, [iIsForbidden] int NULL, [sPatternRoot] nvarchar(255) NULL, [sPatternPath] nvarchar(max) NULL, [sPatternName] nvarchar(255) NULL);
CREATE TABLE [ele_CodeExclusionListRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [exclusion_id] uniqueidentifier NULL, [origin_id] uniqueidentifier NULL, [iDisabled] int NULL);
CREATE TABLE [ele_CodeResolvePath] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [os_id] uniqueidentifier NULL, [sRoot] nvarchar(255) NULL, [sRealPath] nvarchar(max) NULL, [iIsAlternate] int NULL);
CREATE TABLE [ele_CodeSystemProperty] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [sProperty] nvarchar(255) NULL);
CREATE TABLE [ele_CodeDependencyType] ([dependencytype_id] uniqueidentifier NOT NULL PRIMARY KEY, [sDependencyTypeTitle] nvarchar(255) NULL, [sDependencyTypeReverseTitle] nvarchar(255) NULL);
CREATE TABLE [ele_CodeOSTemplates] ([os_id] uniqueidentifier NOT NULL PRIMARY KEY, [sTitle] nvarchar(255) NULL);
CREATE TABLE [cus_ShimRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [os_id] uniqueidentifier NULL, [iOrder] int NULL);
CREATE TABLE [ele_SyncShimRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [os_id] uniqueidentifier NULL, [sIdentifier] uniqueidentifier NULL);
CREATE TABLE [ele_ShimExe] ([exe_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sVendor] nvarchar(255) NULL, [sAppName] nvarchar(255) NULL, [sHTMLHelpID] nvarchar(50) NULL, [iProblemSeverity] int NULL);
CREATE TABLE [ele_ShimMSIPackage] ([exe_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sVendor] nvarchar(255) NULL, [sAppName] nvarchar(255) NULL, [sHTMLHelpID] nvarchar(50) NULL, [iProblemSeverity] int NULL);
CREATE TABLE [ele_ShimAppHelp] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [htmlhelp_id] nvarchar(50) NULL, [sAppHelpDetails] nvarchar(max) NULL);
CREATE TABLE [ele_CodeCompatibility] ([compatibilitytype_id] uniqueidentifier NOT NULL PRIMARY KEY, [sTitle] nvarchar(255) NULL, [iSeverity] int NULL);
CREATE TABLE [ele_CompatibilityLog] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [os_id] uniqueidentifier NULL, [compatibilitytype_id] uniqueidentifier NULL, [sOldValue] nvarchar(max) NULL);
CREATE TABLE [ele_MSISummary] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Summary] nvarchar(255) NULL, [Value] nvarchar(max) NULL);
CREATE TABLE [ele_MSIComponent] ([sIDGuid] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [ComponentId] nvarchar(50) NULL, [KeyPath] nvarchar(255) NULL);
CREATE TABLE [ele_MSIFile] ([sIDGuid] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [File] nvarchar(255) NULL, [Component_] nvarchar(255) NULL);
CREATE TABLE [ele_MSIRegistry] ([sIDGuid] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Registry] nvarchar(255) NULL, [Component_] nvarchar(255) NULL);
CREATE TABLE [ele_MSIServiceControl] ([sIDGuid] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Component_] nvarchar(255) NULL);
CREATE TABLE [ele_MSICustomAction] ([sIDGuid] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Action] nvarchar(255) NULL, [Type] int NULL, [Source] nvarchar(max) NULL, [Target] nvarchar(max) NULL);
CREATE TABLE [ele_MSIDirectory] ([sIDGuid] uniqueidentifier NOT NULL PRIMARY KEY, [sIdentifier] uniqueidentifier NULL, [Directory] nvarchar(255) NULL, [DefaultDir] nvarchar(255) NULL);
CREATE TABLE [ele_vieDirectory] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [id] uniqueidentifier NULL, [package_id] uniqueidentifier NULL, [sForeignKey] uniqueidentifier NULL, [architecture_id] uniqueidentifier NULL, [sRoot] nvarchar(255) NULL, [sRootMD5] nvarchar(36) NULL, [sPath] nvarchar(max) NULL, [sPathMD5] nvarchar(36) NULL);
CREATE TABLE [ele_vieFile] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sForeignTable] nvarchar(255) NULL, [sForeignKey] uniqueidentifier NULL, [sFileName] nvarchar(400) NULL, [sFileNameMD5] nvarchar(36) NULL, [sDirectory] uniqueidentifier NULL, [iFileSize] bigint NULL, [sVersion] nvarchar(255) NULL, [sLanguage] nvarchar(512) NULL, [sComponent] nvarchar(50) NULL, [iInstalled] int NULL, [iUninstalled] int NULL);
CREATE TABLE [ele_vieRegistry] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sForeignTable] nvarchar(32) NULL, [sForeignKey] uniqueidentifier NULL, [sRoot] nvarchar(16) NULL, [sKey] nvarchar(max) NULL, [sKeyMD5] nvarchar(36) NULL, [sName] nvarchar(max) NULL, [sNameMD5] nvarchar(36) NULL, [sValue] nvarchar(max) NULL, [sValueMD5] nvarchar(36) NULL, [sRegistryType] nvarchar(16) NULL, [sComponent] nvarchar(50) NULL, [iInstalled] int NULL, [iUninstalled] int NULL);
CREATE TABLE [ele_vieShortcut] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sDirectory] uniqueidentifier NULL, [sFileName] nvarchar(400) NULL, [sTargetFile] uniqueidentifier NULL, [sTargetText] nvarchar(max) NULL);
CREATE TABLE [ele_vieCollisionCacheData] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [otherpackage_id] uniqueidentifier NULL, [collisiontype] uniqueidentifier NULL);
CREATE TABLE [ele_vieCollisionCacheDate] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [package_id] uniqueidentifier NULL, [sType] nvarchar(50) NULL, [dLastRefresh] datetime NULL);
ALTER TABLE [ele_SyncElements] ADD [iComplexity] int NULL;
-- IP scan devices and compliance monitor (clsReport GetTracesDevices, GetTracesIPScan, the monitor list)
CREATE TABLE [trc_rawIPScan] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [Mac] nvarchar(50) NULL, [IPv4] nvarchar(50) NULL, [Name] nvarchar(255) NULL, [Manufacturer] nvarchar(255) NULL, [Description] nvarchar(255) NULL);
CREATE TABLE [pe_DeviceType] ([devicetype_id] uniqueidentifier NOT NULL PRIMARY KEY, [sDeviceTypeTitle] nvarchar(255) NULL);
CREATE TABLE [pe_Device] ([device_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [devicetype_id] uniqueidentifier NULL, [sMac] nvarchar(50) NULL, [sManufacturer] nvarchar(255) NULL, [sModel] nvarchar(255) NULL, [sDescription] nvarchar(255) NULL);
CREATE TABLE [ele_CodeVendorMac] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [macrange] nvarchar(50) NULL, [Manufacturer] nvarchar(255) NULL);
CREATE TABLE [mon_Profile] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Title] nvarchar(255) NULL);
CREATE TABLE [mon_Command] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [CommandTitle] nvarchar(255) NULL);
CREATE TABLE [mon_ComplianceListContent] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ListId] uniqueidentifier NULL, [CheckGuid] uniqueidentifier NULL, [CommandId] uniqueidentifier NULL);
CREATE TABLE [mon_ComplianceListRelation] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ListId] uniqueidentifier NULL, [ProfileId] uniqueidentifier NULL);
CREATE TABLE [mon_Result] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [CheckGuid] uniqueidentifier NULL, [Result] nvarchar(max) NULL, [Valid] bit NULL, [SendDate] datetime NULL);
CREATE TABLE [mon_WhiteList] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL);
-- installed software with its first verdict (GetNGTracesSoftwareForPC), drivers, Linux updates, MDM devices, LDAP groups, remote apps
CREATE TABLE [pe_Inquiry_Initial] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [SoftwareId] uniqueidentifier NULL, [verdict] nvarchar(255) NULL);
CREATE TABLE [trc_CodeDriverClass] ([class_id] uniqueidentifier NOT NULL PRIMARY KEY, [sClassTitle] nvarchar(255) NULL, [sClassImage] nvarchar(255) NULL);
CREATE TABLE [trc_rawAppGet] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [computerid] uniqueidentifier NULL, [applicationname] nvarchar(255) NULL, [localversion] nvarchar(100) NULL, [remoteversion] nvarchar(100) NULL);
CREATE TABLE [trc_rawAppGetMeta] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [appgetid] uniqueidentifier NULL, [name] nvarchar(255) NULL, [value] nvarchar(max) NULL);
CREATE TABLE [trc_rawMDMDevices] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [WiFiMac] nvarchar(50) NULL, [ProductName] nvarchar(255) NULL);
CREATE TABLE [trc_rawLDAPComputer] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ObjectGuid] nvarchar(255) NULL, [Name] nvarchar(255) NULL);
CREATE TABLE [trc_rawLDAPGroup] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ObjectGuid] nvarchar(255) NULL);
CREATE TABLE [trc_rawLDAPGroupComputerRelation] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [GroupGuid] nvarchar(255) NULL, [ComputerGuid] nvarchar(255) NULL);
CREATE TABLE [trc_rawLDAPGroupUserRelation] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [GroupGuid] nvarchar(255) NULL, [UserGuid] nvarchar(255) NULL);
CREATE TABLE [pe_RemoteAppRelation] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [ReleaseId] uniqueidentifier NULL);
ALTER TABLE [trc_rawTerminalSession] ADD [IPAddress] nvarchar(100) NULL;
ALTER TABLE [trc_rawTerminalSession] ADD [ResolutionWidth] int NULL;
ALTER TABLE [trc_rawTerminalSession] ADD [ResolutionHeight] int NULL;
ALTER TABLE [trc_rawTerminalSession] ADD [ColourDepth] int NULL;

-- webelements
-- portal screens: software library (SCCM/Intune rows)
CREATE TABLE [inv_ManagedRaw] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [rawid] nvarchar(255) NULL,
    [guidelineid] uniqueidentifier NULL,
    [publisher] nvarchar(255) NULL,
    [displayname] nvarchar(255) NULL,
    [displayversion] nvarchar(255) NULL,
    [packagetype] nvarchar(255) NULL
);
-- solution detail: detection rules
CREATE TABLE [sol_Detection] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [familyid] uniqueidentifier NULL,
    [field] nvarchar(255) NULL,
    [pattern] nvarchar(max) NULL
);
-- robot settings and robot report: checks
CREATE TABLE [pe_RobotCheck] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [softwareid] uniqueidentifier NULL,
    [iOrder] int NULL,
    [iHeight] int NULL,
    [ItemTitle] nvarchar(255) NULL,
    [ItemTarget] nvarchar(255) NULL,
    [LookForItem] nvarchar(255) NULL,
    [ItemPath] nvarchar(max) NULL,
    [ItemName] nvarchar(255) NULL,
    [ItemParameter0] nvarchar(255) NULL,
    [ItemParameter1] nvarchar(255) NULL,
    [TestRule] nvarchar(255) NULL
);
-- robot tasks, shares, timeline and computers: snapshots, actions, schedules, reservations, incoming shares
CREATE TABLE [pe_RobotSnapshot] (
    [snapshot_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [test_id] uniqueidentifier NULL,
    [sObjectType] nvarchar(50) NULL,
    [sParameter] nvarchar(max) NULL,
    [dUploadDate] datetime NULL
);
CREATE TABLE [pe_RobotAction] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [test_id] uniqueidentifier NULL,
    [computer_id] uniqueidentifier NULL,
    [sAction] nvarchar(255) NULL,
    [sParameter] nvarchar(max) NULL,
    [dCreateDate] datetime NULL,
    [dStartDate] datetime NULL,
    [dEndDate] datetime NULL
);
CREATE TABLE [pe_RobotSchedule] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [deploy_id] uniqueidentifier NULL,
    [sTargetOS] nvarchar(255) NULL
);
CREATE TABLE [pe_RobotReservation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [computerid] uniqueidentifier NULL,
    [DateFrom] datetime NULL,
    [DateTo] datetime NULL
);
CREATE TABLE [pe_RobotTestTemplate] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [testtype] nvarchar(50) NULL,
    [iOrder] int NULL
);
CREATE TABLE [ele_SyncShares] (
    [share_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sShare] nvarchar(max) NULL,
    [sShareType] nvarchar(50) NULL,
    [iGroupName] int NULL
);
CREATE TABLE [ele_SyncShares_Incoming] (
    [incoming_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [share_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sSourceType] nvarchar(50) NULL,
    [sManufacturer] nvarchar(255) NULL,
    [sProductName] nvarchar(255) NULL,
    [sProductVersion] nvarchar(100) NULL,
    [sAction] nvarchar(255) NULL
);
-- tickets: transfer permissions and the users/logins they name
CREATE TABLE [tic_TransferPermission] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [TransferId] uniqueidentifier NULL,
    [UserId] uniqueidentifier NULL,
    [LoginId] uniqueidentifier NULL,
    [PermissionType] nvarchar(255) NULL
);
CREATE TABLE [tic_ExternalUsers] (
    [ExternalUserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [ClientId] uniqueidentifier NULL,
    [EMail] nvarchar(255) NULL
);
-- syslog rules and targets
-- backup and package-store task lists
CREATE TABLE [pe_TaskInstallUninstallRepairType] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL
);
CREATE TABLE [pe_TaskScript] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [DeployId] uniqueidentifier NULL,
    [CreatedDate] datetime NULL,
    [StartedDate] datetime NULL,
    [FinishedDate] datetime NULL,
    [ErrorMessage] nvarchar(max) NULL
);
CREATE TABLE [pe_InternalBackupShares] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sShare] nvarchar(255) NULL,
    [sTitle] nvarchar(255) NULL
);
CREATE TABLE [pe_BrokerTask] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [sCommand] nvarchar(255) NULL,
    [sParameter] nvarchar(max) NULL
);
-- software library: manufacturer, software, package, release, deployment
CREATE TABLE [pe_SoftwareParameter] (
    [parameterid] uniqueidentifier NOT NULL PRIMARY KEY,
    [SoftwareId] uniqueidentifier NULL,
    [FieldName] nvarchar(255) NULL,
    [FieldType] nvarchar(50) NULL,
    [Pattern] nvarchar(max) NULL,
    [DefaultValue] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL
);
CREATE TABLE [pe_Status] (
    [StatusID] uniqueidentifier NOT NULL PRIMARY KEY,
    [StatusTitle] nvarchar(255) NULL
);
CREATE TABLE [pe_DeployDependency] (
    [deploydependency_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [deployxml_id] uniqueidentifier NULL,
    [deployxmlchild_id] uniqueidentifier NULL
);
CREATE TABLE [pe_Dependency] (
    [dependency_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [package_id] uniqueidentifier NULL,
    [packagechild_id] uniqueidentifier NULL,
    [dependencytype_id] uniqueidentifier NULL
);
-- printers of a computer
CREATE TABLE [pe_PrinterRelationComputer] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [printer_id] uniqueidentifier NULL,
    [Computer_id] uniqueidentifier NULL,
    [iOrder] int NULL
);
-- pinboard messages
CREATE TABLE [pin_Message] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [iNumber] int NULL,
    [sAuthor] nvarchar(255) NULL,
    [dDate] datetime NULL,
    [dValid] datetime NULL,
    [iisUrgent] int NULL,
    [iisDraft] int NULL
);
CREATE TABLE [pin_MessageContent] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [message_id] uniqueidentifier NULL,
    [iLanguage] int NULL,
    [sTitle] nvarchar(255) NULL,
    [sContent] nvarchar(max) NULL
);
CREATE TABLE [pin_MessageTarget] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Message_id] uniqueidentifier NULL,
    [TargetType] nvarchar(255) NULL,
    [TargetId] uniqueidentifier NULL
);
-- unknown-software rules
CREATE TABLE [pe_ARP] (
    [arpid] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [ARPText] nvarchar(255) NULL,
    [packageid] uniqueidentifier NULL
);
-- clients and profiles (client lists, Datto sites)
-- Defender detections
CREATE TABLE [mp_Detection] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [ThreatId] bigint NULL,
    [DetectionDate] datetime NULL
);
CREATE TABLE [mp_Category] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ThreatId] bigint NULL,
    [ThreatName] nvarchar(255) NULL,
    [SeverityId] int NULL
);
CREATE TABLE [mp_DetectionResource] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [DetectionId] uniqueidentifier NULL,
    [FilePath] nvarchar(max) NULL,
    [FileType] nvarchar(255) NULL
);
CREATE TABLE [mp_Preference] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [preference] nvarchar(255) NULL,
    [value] nvarchar(max) NULL
);
-- grabber: LDAP searches and broker computers
CREATE TABLE [trc_rawLDAPSearch] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ClientId] uniqueidentifier NULL,
    [LDAPSearch] nvarchar(255) NULL,
    [LDAPUser] nvarchar(255) NULL,
    [userautoimport] int NULL
);
CREATE TABLE [pe_BrokerComputer] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ClientId] uniqueidentifier NULL,
    [sComputerName] nvarchar(255) NULL
);
CREATE TABLE [pe_BrokerComputerLDAP] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [LDAPSearchId] uniqueidentifier NULL,
    [BrokerComputer_id] uniqueidentifier NULL
);
CREATE TABLE [cus_trc_RegistryConfig] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [keypath] nvarchar(max) NULL
);
-- installed software per computer (quality check), as clsReport builds it
CREATE TABLE [trc_cached_InstalledSoftware] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KeyPath] nvarchar(255) NULL,
    [Name] nvarchar(255) NULL,
    [Value] nvarchar(255) NULL,
    [ComputerId] uniqueidentifier NULL,
    [ClientId] uniqueidentifier NULL,
    [Deleted] int NULL,
    [Publisher] nvarchar(255) NULL,
    [Product] nvarchar(255) NULL,
    [Manufacturer] nvarchar(255) NULL,
    [DisplayVersion] nvarchar(255) NULL,
    [SystemComponent] nvarchar(255) NULL,
    [DriverOrUpdate] nvarchar(255) NULL,
    [UninstallString] nvarchar(255) NULL,
    [PackageType] nvarchar(255) NULL,
    [SoftwareId] uniqueidentifier NULL,
    [PackageId] uniqueidentifier NULL,
    [ReleaseId] uniqueidentifier NULL,
    [DeployId] uniqueidentifier NULL,
    [PackageTypeID] uniqueidentifier NULL,
    [InstallSource] nvarchar(255) NULL,
    [InstallDate] nvarchar(255) NULL,
    [UninstallKey] nvarchar(255) NULL
);
-- agents: versions and the clients they are released to
CREATE TABLE [trc_AgentVersion] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL,
    [checksum] nvarchar(255) NULL,
    [size] nvarchar(255) NULL,
    [agenttype] nvarchar(255) NULL,
    [increment] int NULL
);
-- P2P groups: buildings and network interfaces
CREATE TABLE [pe_building] (
    [building_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [description] nvarchar(255) NULL
);
-- scheduled tasks
CREATE TABLE [pe_ScheduledTaskLog] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ScheduledTaskId] uniqueidentifier NULL,
    [ComputerId] uniqueidentifier NULL,
    [TargetTaskId] uniqueidentifier NULL,
    [ExecutionDate] datetime NULL
);
CREATE TABLE [pe_ScheduledTaskForce] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ScheduledTaskId] uniqueidentifier NULL,
    [ComputerId] uniqueidentifier NULL
);
-- staging settings: licence codes, profile configuration, user settings
CREATE TABLE [pe_Configuration] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [profile_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
CREATE TABLE [cus_UserGeneral] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [user_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
CREATE TABLE [pe_CodeNation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [sNation] nvarchar(255) NULL,
    [sDescription] nvarchar(255) NULL
);
CREATE TABLE [pe_CodeTimeZone] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [sDisplayName] nvarchar(255) NULL,
    [sStandardName] nvarchar(255) NULL
);
CREATE TABLE [tic_Project] (
    [ProjectId] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [ProjectName] nvarchar(255) NULL
);
-- columns the portal screens read in tables of the blocks above
ALTER TABLE [pe_login] ADD [client_id] uniqueidentifier NULL;
ALTER TABLE [pe_login] ADD [ObjectGuid] nvarchar(255) NULL;
ALTER TABLE [log_rule] ADD [RuleType] nvarchar(255) NULL;
ALTER TABLE [log_target] ADD [clientid] uniqueidentifier NULL;
ALTER TABLE [log_target] ADD [TargetType] nvarchar(255) NULL;
ALTER TABLE [pe_TaskBackupRestore] ADD [ErrorMessage] nvarchar(max) NULL;
ALTER TABLE [pe_TaskInstallUninstallRepair] ADD [StartDate] datetime NULL;
ALTER TABLE [pe_TaskInstallUninstallRepair] ADD [FinishedDate] datetime NULL;
ALTER TABLE [pe_TaskInstallUninstallRepair] ADD [LastErrorMessage] nvarchar(max) NULL;
ALTER TABLE [pe_staging] ADD [deployid] uniqueidentifier NULL;
ALTER TABLE [pe_staging] ADD [CreatedDate] datetime NULL;
ALTER TABLE [pe_staging] ADD [StartedDate] datetime NULL;
ALTER TABLE [pe_staging] ADD [FinishedDate] datetime NULL;
ALTER TABLE [pe_staging] ADD [ErrorMessage] nvarchar(max) NULL;
ALTER TABLE [pe_TaskReboot] ADD [ErrorMessage] nvarchar(max) NULL;
ALTER TABLE [pe_TaskPatch] ADD [ErrorMessage] nvarchar(max) NULL;
ALTER TABLE [pe_TaskDefender] ADD [ErrorMessage] nvarchar(max) NULL;
ALTER TABLE [trc_JobHistory] ADD [JobId] uniqueidentifier NULL;
ALTER TABLE [trc_JobHistory] ADD [StartDate] datetime NULL;
ALTER TABLE [pe_History] ADD [ComputerId] uniqueidentifier NULL;
ALTER TABLE [pe_History] ADD [ReceivedInformationTime] datetime NULL;
ALTER TABLE [pe_HistoryFinish] ADD [FinishedTime] datetime NULL;
ALTER TABLE [pe_ProductivePackage] ADD [Name] nvarchar(255) NULL;
ALTER TABLE [trc_rawDriver] ADD [Name] nvarchar(255) NULL;
ALTER TABLE [trc_rawDriver] ADD [Status] nvarchar(50) NULL;
ALTER TABLE [trc_rawRunningProgram] ADD [RunningProgramOrServiceId] uniqueidentifier NULL;
ALTER TABLE [pe_BrokerComputer] ADD [client_id] uniqueidentifier NULL;
ALTER TABLE [pe_Software] ADD [Deleted] int NULL;
ALTER TABLE [pe_printer] ADD [client_id] uniqueidentifier NULL;
ALTER TABLE [pe_printer] ADD [sFriendlyName] nvarchar(255) NULL;
ALTER TABLE [pe_Profile] ADD [osbase_id] uniqueidentifier NULL;
ALTER TABLE [pe_AgentVersion] ADD [checksum] nvarchar(255) NULL;
ALTER TABLE [pe_AgentVersion] ADD [size] nvarchar(255) NULL;
ALTER TABLE [pe_AgentVersion] ADD [agenttype] nvarchar(255) NULL;
ALTER TABLE [pe_AgentVersion] ADD [increment] int NULL;
ALTER TABLE [pe_NetworkInterface] ADD [Type] nvarchar(255) NULL;
ALTER TABLE [pe_NetworkInterface] ADD [OperationalStatus] nvarchar(255) NULL;
ALTER TABLE [pe_NetworkInterfaceIPAddress] ADD [Address] nvarchar(255) NULL;
ALTER TABLE [pe_NetworkInterfaceIPAddress] ADD [IsV6] int NULL;
ALTER TABLE [ud_ReleaseClient] ADD [table_id] uniqueidentifier NULL;
-- tickets: journal and targets
CREATE TABLE [tic_Journal] (
    [journal_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [ticket_id] uniqueidentifier NULL,
    [user_id] uniqueidentifier NULL,
    [project_id] uniqueidentifier NULL,
    [dStartDate] datetime NULL,
    [dEndDate] datetime NULL,
    [dBreak] datetime NULL,
    [iCharged] int NULL,
    [sComment] nvarchar(max) NULL
);
CREATE TABLE [tic_Target] (
    [TargetId] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [TargetName] nvarchar(255) NULL,
    [Deleted] int NULL
);
CREATE TABLE [tic_TargetSub] (
    [targetsubid] uniqueidentifier NOT NULL PRIMARY KEY,
    [targetid] uniqueidentifier NULL,
    [targetsubname] nvarchar(255) NULL
);
-- latest orders: mails not yet tagged to an order; order overview
CREATE TABLE [obk_Mail] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [TaggedId] uniqueidentifier NULL,
    [dDateTime] datetime NULL,
    [sSubject] nvarchar(max) NULL,
    [sFrom] nvarchar(255) NULL
);
CREATE TABLE [ele_SyncOrders] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL
);

-- webelements-a
-- portal screens of issue 9 (tables and columns their tests read)
-- install-robot tests and robot settings
CREATE TABLE [pe_RobotTest] (
    [test_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [deploy_id] uniqueidentifier NULL,
    [profile_id] uniqueidentifier NULL,
    [sTemplate] nvarchar(255) NULL,
    [sVerdict] nvarchar(255) NULL,
    [dStartDate] datetime NULL,
    [computer_id] uniqueidentifier NULL,
    [dEndDate] datetime NULL
);
CREATE TABLE [pe_profilegroup] (
    [profilegroup_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [profilegrouptitle] nvarchar(255) NULL
);
ALTER TABLE [pe_Deploy] ADD [deployxml] nvarchar(max) NULL;
ALTER TABLE [pe_ProductivePackage] ADD [CreationTime] datetime NULL;
-- profiles and software groups
CREATE TABLE [pe_Architecture] (
    [ArchitectureID] uniqueidentifier NOT NULL PRIMARY KEY,
    [Title] nvarchar(255) NULL
);
ALTER TABLE [pe_SoftwareGroupContent] ADD [softwaregroupcontent_id] uniqueidentifier NULL;
ALTER TABLE [pe_SoftwareGroupContent] ADD [sObjectType] nvarchar(255) NULL;
ALTER TABLE [pe_SoftwareGroupContent] ADD [iOrder] int NULL;
ALTER TABLE [pe_SoftwareGroupContent] ADD [sOS] nvarchar(255) NULL;
ALTER TABLE [pe_SoftwareGroupContent] ADD [sArchitecture] nvarchar(255) NULL;
ALTER TABLE [pe_SoftwareGroupContent] ADD [sPlatform] nvarchar(255) NULL;
-- custom fields
CREATE TABLE [cus_CustomFieldGroup] (
    [customfieldgroup_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sGroupName] nvarchar(255) NULL,
    [iOrder] int NULL
);
ALTER TABLE [cus_CustomField] ADD [customfieldgroup_id] uniqueidentifier NULL;
ALTER TABLE [cus_CustomField] ADD [iOrder] int NULL;
ALTER TABLE [cus_CustomField] ADD [sPattern] nvarchar(max) NULL;
ALTER TABLE [cus_CustomField] ADD [iRequired] int NULL;
ALTER TABLE [cus_CustomField] ADD [iVisibility] int NULL;
ALTER TABLE [cus_CustomField] ADD [sParameterType] nvarchar(255) NULL;
ALTER TABLE [cus_CustomFieldGroup] ADD [sType] nvarchar(50) NULL;
ALTER TABLE [cus_CustomFieldGroup] ADD [sVisibility] nvarchar(50) NULL;
ALTER TABLE [cus_CustomField] ADD [sFieldDescription] nvarchar(max) NULL;
ALTER TABLE [cus_CustomField] ADD [sDefaultValue] nvarchar(max) NULL;
-- patching: Windows updates per customer and computer
CREATE TABLE [trc_wu_Update] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Title] nvarchar(max) NULL,
    [Type] nvarchar(50) NULL,
    [MsrcSeverity] nvarchar(50) NULL,
    [MaxDownloadSize] bigint NULL,
    [LastDeploymentChangeTime] datetime NULL,
    [InstallationBehaviorCanRequestUserInput] bit NULL
);
CREATE TABLE [trc_wu_KBArticle] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KBArticleID] nvarchar(50) NULL
);
CREATE TABLE [trc_wu_UpdateKBArticle] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [UpdateID] uniqueidentifier NULL,
    [KBArticleID] uniqueidentifier NULL
);
CREATE TABLE [trc_wu_Category] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL
);
CREATE TABLE [trc_wu_UpdateCategory] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [UpdateID] uniqueidentifier NULL,
    [CategoryID] uniqueidentifier NULL
);
ALTER TABLE [trc_wu_ComputerUpdates] ADD [UpdateID] uniqueidentifier NULL;
ALTER TABLE [trc_wu_ComputerUpdates] ADD [IsInstalled] bit NULL;
ALTER TABLE [trc_wu_ComputerUpdates] ADD [Timestamp] datetime NULL;
ALTER TABLE [trc_wu_CustomerUpdates] ADD [UpdateId] uniqueidentifier NULL;
ALTER TABLE [trc_Computer] ADD [OsLanguage] nvarchar(50) NULL;
-- orders: priority, complexity and package descriptions
ALTER TABLE [obk_SyncOrders] ADD [iPriority] int NULL;
ALTER TABLE [obk_SyncOrders] ADD [iComplexity] int NULL;
ALTER TABLE [obk_SyncOrders] ADD [architecture_id] uniqueidentifier NULL;
ALTER TABLE [obk_SyncOrders] ADD [software_id] uniqueidentifier NULL;
CREATE TABLE [obk_PackageDescription] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [order_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(max) NULL
);
-- software inventory: known software, its releases and the raw detections they match
CREATE TABLE [inv_KnownSoftware] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [GuidelineId] uniqueidentifier NULL,
    [manufacturer] nvarchar(255) NULL,
    [product] nvarchar(255) NULL
);
CREATE TABLE [inv_KnownSoftwareMeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KnownSoftwareId] uniqueidentifier NULL,
    [Name] nvarchar(255) NULL,
    [Value] nvarchar(max) NULL
);
CREATE TABLE [inv_KnownSoftwareRelease] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KnownSoftwareId] uniqueidentifier NULL,
    [releasename] nvarchar(255) NULL
);
CREATE TABLE [inv_KnownSoftwareReleaseMeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KnownSoftwareReleaseId] uniqueidentifier NULL,
    [Name] nvarchar(255) NULL,
    [Value] nvarchar(max) NULL
);
CREATE TABLE [inv_KnownSoftwareReleaseRelation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KnownSoftwareReleaseId] uniqueidentifier NULL,
    [RelationHashMD5] nvarchar(255) NULL,
    [GuidelineId] uniqueidentifier NULL
);
CREATE TABLE [inv_SoftwareRaw] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [HashMD5] nvarchar(255) NULL
);
CREATE TABLE [inv_SoftwareRawRelation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [SoftwareRawId] uniqueidentifier NULL,
    [ComputerId] uniqueidentifier NULL
);
CREATE TABLE [inv_ManagedRawRelation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ManagedRawId] uniqueidentifier NULL
);
CREATE TABLE [inv_ManagedRawMeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ManagedRawId] uniqueidentifier NULL,
    [Name] nvarchar(255) NULL,
    [Value] nvarchar(max) NULL
);
ALTER TABLE [inv_ManagedRaw] ADD [HashMD5] nvarchar(255) NULL;
ALTER TABLE [inv_KnownSoftwareReleaseRelation] ADD [RelationType] nvarchar(50) NULL;
ALTER TABLE [inv_SoftwareRaw] ADD [rawid] nvarchar(255) NULL;
ALTER TABLE [inv_SoftwareRaw] ADD [guidelineid] uniqueidentifier NULL;
ALTER TABLE [inv_SoftwareRawRelation] ADD [InstallDate] datetime NULL;
ALTER TABLE [inv_ManagedRawRelation] ADD [ComputerId] uniqueidentifier NULL;
ALTER TABLE [inv_ManagedRawRelation] ADD [InstallDate] datetime NULL;
ALTER TABLE [inv_ManagedRawRelation] ADD [Status] nvarchar(255) NULL;
ALTER TABLE [inv_ManagedRawRelation] ADD [StatusDetail] nvarchar(max) NULL;
CREATE TABLE [inv_KnownSoftwareRelation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [KnownSoftwareId] uniqueidentifier NULL,
    [RelationHashMD5] nvarchar(255) NULL
);
CREATE TABLE [inv_Journal] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [GuidelineId] uniqueidentifier NULL,
    [action] nvarchar(50) NULL,
    [HashReference] nvarchar(255) NULL,
    [Parameter0] nvarchar(255) NULL
);
CREATE TABLE [inv_Refresh] (
    [id] uniqueidentifier NULL,
    [action] nvarchar(50) NULL,
    [object] nvarchar(255) NULL,
    [refreshdate] datetime NULL,
    [guidelineid] uniqueidentifier NULL
);
-- buildings: address rows and computer assignments
ALTER TABLE [pe_building] ADD [abbreviation] nvarchar(50) NULL;
CREATE TABLE [pe_buildingmeta] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [buildingid] uniqueidentifier NULL,
    [name] nvarchar(255) NULL,
    [value] nvarchar(max) NULL
);
CREATE TABLE [pe_BuildingComputerRelation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [building_id] uniqueidentifier NULL,
    [computer_id] uniqueidentifier NULL
);
-- software licences
CREATE TABLE [pe_licensetype] (
    [licensetype_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [sTitle] nvarchar(255) NULL
);
CREATE TABLE [pe_license] (
    [license_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [licensetype_id] uniqueidentifier NULL,
    [sLicenseTitle] nvarchar(255) NULL,
    [iAmount] int NULL,
    [iPrice] int NULL,
    [iPriceYearly] int NULL,
    [dLicenseStart] datetime NULL,
    [dLicenseEnd] datetime NULL
);
CREATE TABLE [pe_license_content] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [license_id] uniqueidentifier NULL,
    [software_id] uniqueidentifier NULL
);
CREATE TABLE [pe_license_key] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [license_id] uniqueidentifier NULL,
    [sKey] nvarchar(255) NULL
);
CREATE TABLE [pe_license_key_relation] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [license_key] uniqueidentifier NULL,
    [computer_id] uniqueidentifier NULL
);
CREATE TABLE [pe_PackageType] (
    [packagetypeid] uniqueidentifier NOT NULL PRIMARY KEY,
    [Description] nvarchar(255) NULL,
    [PackageTypeTitle] nvarchar(255) NULL
);
ALTER TABLE [trc_rawRegistry] ADD [KeyPath] nvarchar(max) NULL;
-- PE set-up (staging) of a computer: its schedule, languages and staging steps
ALTER TABLE [pe_schedule] ADD [os_id] uniqueidentifier NULL;
ALTER TABLE [pe_schedule] ADD [language_id] uniqueidentifier NULL;
ALTER TABLE [pe_staging] ADD [order] int NULL;
ALTER TABLE [pe_ComputerPackagePart] ADD [FinishedDate] datetime NULL;
CREATE TABLE [pe_PackageLanguages] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [PackageID] uniqueidentifier NULL,
    [LanguageID] uniqueidentifier NULL
);
CREATE TABLE [pe_language] (
    [language_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [abbreviation] nvarchar(10) NULL,
    [CountryCode] nvarchar(10) NULL,
    [Description] nvarchar(255) NULL
);
CREATE TABLE [pe_DeployXMLRelease] (
    [TableID] uniqueidentifier NOT NULL PRIMARY KEY,
    [DeployID] uniqueidentifier NULL,
    [CollectionID] uniqueidentifier NULL,
    [statusid] uniqueidentifier NULL
);
CREATE TABLE [pe_Collection] (
    [CollectionID] uniqueidentifier NOT NULL PRIMARY KEY,
    [CollectionTitle] nvarchar(255) NULL,
    [ClientId] uniqueidentifier NULL,
    [CollectionTypeId] uniqueidentifier NULL
);
ALTER TABLE [pe_osfamily] ADD [osbase_id] uniqueidentifier NULL;
-- webelements-b
-- portal screens, second half: blocked installs, patching, rollout
CREATE TABLE [trc_wu_UpdatePatchGroup] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ClientId] uniqueidentifier NULL, [Title] nvarchar(255) NULL, [Color] nvarchar(50) NULL);
CREATE TABLE [trc_wu_UpdatePatchGroupMembers] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [PatchGroupId] uniqueidentifier NULL, [MemberId] uniqueidentifier NULL);
CREATE TABLE [trc_wu_UpdatePatchGroupContent] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [PatchGroupId] uniqueidentifier NULL, [UpdateId] uniqueidentifier NULL, [Action] int NULL);
CREATE TABLE [trc_wu_UpdatePatchGroupAutoRelease] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [PatchGroupId] uniqueidentifier NULL, [rule] nvarchar(max) NULL, [action] nvarchar(50) NULL, [DelayInDays] int NULL);
CREATE TABLE [cus_trc_groups] ([group_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [sGroupTitle] nvarchar(255) NULL, [sColor] nvarchar(50) NULL);
CREATE TABLE [cus_trc_groupsRelation] ([table_id] uniqueidentifier NOT NULL PRIMARY KEY, [group_id] uniqueidentifier NULL, [computer_id] uniqueidentifier NULL);
ALTER TABLE [trc_wu_ComputerUpdates] ADD [InstallAllow] bit NULL;
ALTER TABLE [trc_rawTerminalSession] ADD [WorkstationName] nvarchar(255) NULL;
ALTER TABLE [trc_rawTerminalSession] ADD [Domain] nvarchar(255) NULL;
-- hardware report (disks), order report, computer info
ALTER TABLE [trc_rawHarddisk] ADD [Letter] nvarchar(10) NULL;
CREATE TABLE [mp_SecurityCenter] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ComputerId] uniqueidentifier NULL, [DisplayName] nvarchar(255) NULL, [ProductState] nvarchar(50) NULL);
CREATE TABLE [trc_rawMDMSearch] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Title] nvarchar(255) NULL);
ALTER TABLE [cus_trc_WMIConfig] ADD [Title0] nvarchar(255) NULL;
-- staging list, tickets, settings, users, agent tray icon
CREATE TABLE [pe_task] ([task_id] uniqueidentifier NOT NULL PRIMARY KEY, [taskname] nvarchar(255) NULL);
ALTER TABLE [pe_schedule] ADD [iWipeD] int NULL;
CREATE TABLE [cus_trc_Job] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(255) NULL, [DefaultEnabled] nvarchar(10) NULL, [DefaultTimeSpan] nvarchar(50) NULL);
CREATE TABLE [ele_CodeRole] ([role_id] uniqueidentifier NOT NULL PRIMARY KEY, [sRoleTitle] nvarchar(255) NULL);
CREATE TABLE [aspnet_Membership] ([UserId] uniqueidentifier NOT NULL PRIMARY KEY, [Email] nvarchar(255) NULL, [IsLockedOut] bit NULL);
-- package store, order documentation history
CREATE TABLE [pe_SoftwareType] ([SoftwareTypeID] uniqueidentifier NOT NULL PRIMARY KEY, [SoftwareTypeTitle] nvarchar(255) NULL);
ALTER TABLE [pe_ProductivePackage] ADD [Size] bigint NULL;
CREATE TABLE [pe_RobotHistory] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ReleaseId] uniqueidentifier NULL, [user_id] uniqueidentifier NULL, [dDateTime] datetime NULL, [sCompatibleTitle] nvarchar(255) NULL, [sCompatibleMessage] nvarchar(max) NULL);
ALTER TABLE [pe_RobotHistory] ADD [profile_id] uniqueidentifier NULL;
ALTER TABLE [pe_RobotHistory] ADD [sCompatibleValue] nvarchar(255) NULL;
-- solutions (software families) and their public versions
CREATE TABLE [sol_Family] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [clientid] uniqueidentifier NULL, [Manufacturer] nvarchar(255) NULL, [Product] nvarchar(255) NULL, [LocalSoftwareId] uniqueidentifier NULL, [SelectMedia] nvarchar(50) NULL, [FlexeraSoftware] nvarchar(255) NULL, [CVESoftware] nvarchar(255) NULL);
CREATE TABLE [sol_Family_Meta] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [name] nvarchar(255) NULL, [value] nvarchar(max) NULL);
CREATE TABLE [sol_FamilyDownload] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [solutionid] uniqueidentifier NULL);
CREATE TABLE [sol_PublicVersion] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [source] nvarchar(50) NULL, [build] nvarchar(100) NULL);
CREATE TABLE [sol_PublicVersionHistory] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [source] nvarchar(50) NULL, [build] nvarchar(100) NULL, [newdate] datetime NULL);
CREATE TABLE [sol_PublicVersionStatus] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [build] nvarchar(100) NULL, [status] int NULL);
CREATE TABLE [sol_PreReqRelation] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [PrereqId] uniqueidentifier NULL);
ALTER TABLE [sol_Family] ADD [type] nvarchar(50) NULL;
ALTER TABLE [sol_Family] ADD [ProductFamily] nvarchar(255) NULL;
ALTER TABLE [sol_Family] ADD [ProductCode] nvarchar(255) NULL;
ALTER TABLE [sol_Family] ADD [MainInstallFolderX86] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [installsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [uninstallsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [repairsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [initializesection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [userinstallsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [useruninstallsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [userrepairsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [userinitializesection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [macosinstallsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [macosuninstallsection] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [macosrepairsection] nvarchar(max) NULL;
CREATE TABLE [sol_MSISteps] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [FamilyId] uniqueidentifier NULL, [CommandLine] nvarchar(max) NULL, [Order] int NULL);
CREATE TABLE [sol_Files] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [name] nvarchar(255) NULL, [path] nvarchar(max) NULL, [filetype] nvarchar(50) NULL, [filesource] nvarchar(50) NULL, [filetarget] nvarchar(50) NULL, [data] nvarchar(max) NULL, [binarydata] varbinary(max) NULL);
CREATE TABLE [sol_RequiredFiles] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [filename] nvarchar(255) NULL);
CREATE TABLE [sol_PreReq] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [clientid] uniqueidentifier NULL, [prereq] nvarchar(255) NULL);
CREATE TABLE [sol_UEVApplication] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [familyid] uniqueidentifier NULL, [process] nvarchar(255) NULL);
CREATE TABLE [sol_UEVFile] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [applicationid] uniqueidentifier NULL, [rootenvironmentvariable] nvarchar(255) NULL, [path] nvarchar(max) NULL, [options] nvarchar(255) NULL);
CREATE TABLE [sol_UEVRegistry] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [applicationid] uniqueidentifier NULL, [rootenvironmentvariable] nvarchar(255) NULL, [path] nvarchar(max) NULL, [options] nvarchar(255) NULL);
CREATE TABLE [pe_SnapshotExclusion] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [FamilyId] uniqueidentifier NULL, [exclusiontype] nvarchar(50) NULL, [ExclusionRoot] nvarchar(255) NULL, [ExclusionValue] nvarchar(max) NULL);
-- package information
ALTER TABLE [pe_ProductivePackage] ADD [UnzippedSize] bigint NULL;
ALTER TABLE [sol_Family] ADD [WebUrl] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [LicenseUrl] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [Description] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [MainInstallFolderX64] nvarchar(max) NULL;
ALTER TABLE [sol_Family] ADD [MainInstallExe] nvarchar(255) NULL;
ALTER TABLE [obk_Guideline] ADD [parentid] uniqueidentifier NULL;
-- robot MSIX list (clsReport.GetTracesProductiveSoftware)
ALTER TABLE [pe_PackageType] ADD [GroupType] int NULL;
CREATE TABLE [pe_ReleaseMeta] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ReleaseId] uniqueidentifier NULL, [Name] nvarchar(255) NULL, [Value] nvarchar(max) NULL);
-- Datto catalog and software reports: registry rows by key
-- further tables the staging list and the agent tray icon read
ALTER TABLE [pe_TaskInstallUninstallRepair] ADD [ErrorCount] int NULL;
CREATE TABLE [trc_rawLDAPUser] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [LDAPSearchID] uniqueidentifier NULL, [ObjectGuid] nvarchar(255) NULL);
CREATE TABLE [trc_rawLDAPUserMeta] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [UserId] uniqueidentifier NULL, [Name] nvarchar(255) NULL, [Value] nvarchar(max) NULL);
CREATE TABLE [cus_trc_CustomField] ([customfield_id] uniqueidentifier NOT NULL PRIMARY KEY, [client_id] uniqueidentifier NULL, [target_id] uniqueidentifier NULL, [sName] nvarchar(255) NULL, [sType] nvarchar(50) NULL, [sPattern] nvarchar(max) NULL, [iOrder] int NULL, [iRequired] int NULL, [iVisibility] int NULL);
CREATE TABLE [cus_trc_CustomFieldContentLogin] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [login_id] uniqueidentifier NULL, [customfield_id] uniqueidentifier NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [cus_trc_CustomFieldContentSoftware] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [software_id] uniqueidentifier NULL, [customfield_id] uniqueidentifier NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [cus_trc_CustomFieldContentComputer] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [host_id] uniqueidentifier NULL, [customfield_id] uniqueidentifier NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [pin_MessageMeta] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [message_id] uniqueidentifier NULL, [name] nvarchar(255) NULL, [value] nvarchar(max) NULL);
CREATE TABLE [pin_MessageFeedback] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [message_id] uniqueidentifier NULL, [ObjectType] nvarchar(50) NULL, [Object_Id] uniqueidentifier NULL);
-- order form hub: robot tests and their custom field answers
CREATE TABLE [pe_RobotTestCustomFieldContent] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [test_id] uniqueidentifier NULL, [customfield_id] uniqueidentifier NULL, [sValue] nvarchar(max) NULL);
CREATE TABLE [obk_TemplateRelation] ([id] uniqueidentifier NOT NULL PRIMARY KEY, [template_id] uniqueidentifier NULL, [customfield_id] uniqueidentifier NULL, [iVisibility] int NULL);
