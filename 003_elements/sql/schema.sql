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
