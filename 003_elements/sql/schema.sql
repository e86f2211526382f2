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
    [LastLoggedInUser] nvarchar(255) NULL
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
    [dDateCreated] datetime NULL
);
CREATE TABLE [obk_CodeOrderStatus] (
    [orderstatus_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [iOrder] int NULL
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
-- tickets: transfer permissions and the users/logins they name
CREATE TABLE [tic_TransferPermission] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [TransferId] uniqueidentifier NULL,
    [UserId] uniqueidentifier NULL,
    [LoginId] uniqueidentifier NULL,
    [PermissionType] nvarchar(255) NULL
);
CREATE TABLE [aspnet_Users] (
    [UserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [UserName] nvarchar(255) NULL
);
CREATE TABLE [pe_login] (
    [login_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sLogin] nvarchar(255) NULL,
    [sFriendlyName] nvarchar(255) NULL,
    [ObjectGuid] nvarchar(255) NULL
);
-- syslog rules and targets
CREATE TABLE [log_Rule] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [logtarget] uniqueidentifier NULL,
    [MessagePattern] nvarchar(max) NULL,
    [RuleType] nvarchar(255) NULL
);
CREATE TABLE [log_Target] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [TargetType] nvarchar(255) NULL,
    [TargetValue] nvarchar(255) NULL
);
-- backup and package-store task lists
CREATE TABLE [pe_TaskBackupRestore] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [Type] nvarchar(255) NULL,
    [CreatedDate] datetime NULL,
    [StartedDate] datetime NULL,
    [FinishedDate] datetime NULL,
    [ErrorMessage] nvarchar(max) NULL
);
CREATE TABLE [pe_TaskInstallUninstallRepairType] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL
);
CREATE TABLE [pe_TaskInstallUninstallRepair] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [Type] uniqueidentifier NULL,
    [DeployId] uniqueidentifier NULL,
    [CreatedDate] datetime NULL,
    [StartDate] datetime NULL,
    [FinishedDate] datetime NULL,
    [LastErrorMessage] nvarchar(max) NULL
);
CREATE TABLE [pe_Staging] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [computerid] uniqueidentifier NULL,
    [deployid] uniqueidentifier NULL,
    [CreatedDate] datetime NULL,
    [StartedDate] datetime NULL,
    [FinishedDate] datetime NULL,
    [ErrorMessage] nvarchar(max) NULL
);
CREATE TABLE [pe_TaskReboot] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [RebootId] uniqueidentifier NULL,
    [CreatedDate] datetime NULL,
    [StartedDate] datetime NULL,
    [FinishedDate] datetime NULL,
    [ErrorMessage] nvarchar(max) NULL
);
CREATE TABLE [pe_TaskPatch] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [CreatedDate] datetime NULL,
    [StartedDate] datetime NULL,
    [FinishedDate] datetime NULL,
    [ErrorMessage] nvarchar(max) NULL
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
-- software library: manufacturer, software, package, release, deployment
CREATE TABLE [pe_Manufacturer] (
    [ManufacturerID] uniqueidentifier NOT NULL PRIMARY KEY,
    [ManufacturerTitle] nvarchar(255) NULL
);
CREATE TABLE [pe_Software] (
    [SoftwareID] uniqueidentifier NOT NULL PRIMARY KEY,
    [ManufacturerID] uniqueidentifier NULL,
    [client_id] uniqueidentifier NULL,
    [Product] nvarchar(255) NULL,
    [Version] nvarchar(255) NULL,
    [originalsoftwareid] uniqueidentifier NULL,
    [Deleted] int NULL
);
CREATE TABLE [pe_Package] (
    [PackageID] uniqueidentifier NOT NULL PRIMARY KEY,
    [SoftwareID] uniqueidentifier NULL,
    [PackageTypeID] uniqueidentifier NULL,
    [PackageComment] nvarchar(max) NULL
);
CREATE TABLE [pe_Release] (
    [ReleaseID] uniqueidentifier NOT NULL PRIMARY KEY,
    [PackageID] uniqueidentifier NULL,
    [ReleaseName] nvarchar(255) NULL,
    [ReleaseComment] nvarchar(max) NULL,
    [UninstallKey] nvarchar(255) NULL
);
CREATE TABLE [pe_DeployXML] (
    [DeployID] uniqueidentifier NOT NULL PRIMARY KEY,
    [ReleaseID] uniqueidentifier NULL,
    [DeployXML] nvarchar(max) NULL
);
-- printers
CREATE TABLE [pe_Printer] (
    [Printer_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sPrinterName] nvarchar(255) NULL,
    [sFriendlyName] nvarchar(255) NULL
);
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
CREATE TABLE [cus_Clients] (
    [client_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [sName] nvarchar(255) NULL
);
CREATE TABLE [pe_profile] (
    [profile_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [osbase_id] uniqueidentifier NULL,
    [sTitle] nvarchar(255) NULL
);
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
CREATE TABLE [pe_AgentVersion] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL,
    [checksum] nvarchar(255) NULL,
    [size] nvarchar(255) NULL,
    [agenttype] nvarchar(255) NULL,
    [increment] int NULL
);
CREATE TABLE [trc_AgentVersion] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(255) NULL,
    [checksum] nvarchar(255) NULL,
    [size] nvarchar(255) NULL,
    [agenttype] nvarchar(255) NULL,
    [increment] int NULL
);
CREATE TABLE [ud_ReleaseClient] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [agent_id] uniqueidentifier NULL,
    [client_id] uniqueidentifier NULL,
    [isDefault] int NULL
);
-- P2P groups: buildings and network interfaces
CREATE TABLE [pe_building] (
    [building_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [description] nvarchar(255) NULL
);
CREATE TABLE [pe_NetworkInterface] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ComputerId] uniqueidentifier NULL,
    [MacAdress] nvarchar(255) NULL,
    [Type] nvarchar(255) NULL,
    [OperationalStatus] nvarchar(255) NULL
);
CREATE TABLE [pe_NetworkInterfaceIpAddress] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [NetworkInterfaceId] uniqueidentifier NULL,
    [Address] nvarchar(255) NULL,
    [Gateway] nvarchar(255) NULL,
    [IsV6] int NULL
);
-- scheduled tasks
CREATE TABLE [pe_ScheduledTask] (
    [id] uniqueidentifier NOT NULL PRIMARY KEY,
    [clientid] uniqueidentifier NULL,
    [tasktype] nvarchar(255) NULL,
    [taskname] nvarchar(255) NULL,
    [TaskArguments] nvarchar(max) NULL,
    [ScheduleStart] datetime NULL,
    [RecurringMinutes] bigint NULL,
    [RecurringEvent] nvarchar(255) NULL,
    [FinalDate] datetime NULL,
    [EOLDate] datetime NULL,
    [UserInteraction] int NULL,
    [Active] int NULL
);
CREATE TABLE [pe_ScheduledTaskTarget] (
    [Id] uniqueidentifier NOT NULL PRIMARY KEY,
    [ScheduledTaskId] uniqueidentifier NULL,
    [TargetType] nvarchar(255) NULL,
    [TargetId] uniqueidentifier NULL
);
-- staging settings: licence codes, profile configuration, user settings
CREATE TABLE [ele_CodeDB] (
    [table_id] uniqueidentifier NOT NULL PRIMARY KEY,
    [client_id] uniqueidentifier NULL,
    [sName] nvarchar(255) NULL,
    [sValue] nvarchar(255) NULL
);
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
