-- Schema of the escalation business layer's database (PostgreSQL). Reloading it drops all data.
DROP SCHEMA IF EXISTS public CASCADE;
CREATE SCHEMA public;

-- Escalation workflows, their steps, each step's notification types, audiences and rules.
CREATE TABLE "PI_EscalationWorkFlow" (
    "ID" bigserial PRIMARY KEY,
    "Name" text,
    "Description" text,
    "IsNonConformity" boolean,
    "IsObservation" boolean,
    "ClientID_CH_tblClientBasic" integer,
    "CreatorUserId" integer,
    "CreationDate" timestamp,
    "ModifierUserId" integer,
    "ModifiedDate" timestamp
);

CREATE TABLE "PI_EscalationWorkFlowDetails" (
    "ID" bigserial PRIMARY KEY,
    "ID_PI_EscalationWorkFlow" bigint NOT NULL REFERENCES "PI_EscalationWorkFlow" ON DELETE CASCADE,
    "Name" text,
    "Description" text,
    "EmailId" text,
    "ID_PI_UserGroup" bigint,
    "Recipient" text,
    "RecipientType" text,
    "ImmediateSupervisorLevel" integer NOT NULL DEFAULT 0,
    "ID_PI_EmailTemplates" bigint,
    "IsReCurrent" boolean,
    "NotificationCategory" text,
    "PIServiceTypeId" integer,
    "DurationType" text,
    "DurationValues" text,
    "NotificationTime" time,
    "CreatorUserId" integer,
    "CreationDate" timestamp,
    "ModifierUserId" integer,
    "ModifiedDate" timestamp
);

CREATE TABLE "PI_EscalationNotificationType" (
    "ID" bigserial PRIMARY KEY,
    "ID_PI_EscalationWorkFlowDetails" bigint NOT NULL REFERENCES "PI_EscalationWorkFlowDetails" ON DELETE CASCADE,
    "NotificationType" text NOT NULL,
    "ID_PI_EmailTemplates" bigint NOT NULL DEFAULT 0,
    "CreatorUserId" integer,
    "CreationDate" timestamp
);

CREATE TABLE "PI_EscalationAudience" (
    "ID" bigserial PRIMARY KEY,
    "ID_PI_EscalationWorkFlowDetails" bigint NOT NULL REFERENCES "PI_EscalationWorkFlowDetails" ON DELETE CASCADE,
    "Recipient" text,
    "RecipientType" text,
    "ID_PI_UserGroup" text NOT NULL DEFAULT '0',
    "EmailId" text
);

CREATE TABLE "PI_EscalationNotificationRule" (
    "ID" bigserial PRIMARY KEY,
    "ID_PI_EscalationWorkFlowDetails" bigint NOT NULL REFERENCES "PI_EscalationWorkFlowDetails" ON DELETE CASCADE,
    "NotificationFor" text NOT NULL
);

-- Escalation entries: what is due when, on which step.
CREATE TABLE "PI_EscalationExecution" (
    "ID" bigserial PRIMARY KEY,
    "ID_PI_EscalationWorkFlow" bigint NOT NULL,
    "ID_PI_EscalationWorkFlowDetails" bigint,
    "ID_TM_Task" bigint,
    "ProjectID_CH_tblProjectBasics" integer,
    "ID_PI_Documents" uuid,
    "ID_PI_BPMActivitiesExecution" bigint,
    "AlertDate" timestamp,
    "ActionDate" timestamp,
    "IsRecurrent" boolean,
    "NotificationTime" time,
    "MAIL_ID_tblMail" bigint,
    "ExecutionStatus" integer,
    "IsUpdate" boolean,
    "IsActive" boolean NOT NULL DEFAULT true,
    "CreationDate" timestamp,
    "ModifiedDate" timestamp
);

-- People, groups, clients, products and entities.
CREATE TABLE "CH_tblEmployeeBasics" (
    "EmployeeId" serial PRIMARY KEY,
    "EmailId" text,
    "EmployeeName" text
);

CREATE TABLE "PI_EmployeeUserGroups" (
    "ID_PI_UserGroup" bigint NOT NULL,
    "EmployeeId_CH_tblEmployeeBasics" integer NOT NULL
);

CREATE TABLE "PI_SUPERVISORMAPPING" (
    "EmployeeId_CH_tblEmployeeBasics" integer PRIMARY KEY,
    "ImmediateSupervisorID" integer NOT NULL
);

CREATE TABLE "BUSINESSVERTICALS" (
    "ID" bigserial PRIMARY KEY,
    "ID_CLIENTBASIC" integer
);

CREATE TABLE "PI_TblMasterServiceType" (
    "ID" integer PRIMARY KEY,
    "ProductCode" text,
    "ProductName" text
);

CREATE TABLE "PI_Entity" (
    "ID" bigint PRIMARY KEY,
    "EntityName" text
);

CREATE TABLE "PI_EntityProduct" (
    "ID_PI_Entity" bigint NOT NULL,
    "PIServiceTypeId_PI_TblMasterServiceType" integer NOT NULL
);

CREATE TABLE "PI_EmployeeEntityMapping" (
    "EmployeeId_CH_tblEmployeeBasics" integer NOT NULL,
    "ID_PI_Entity" bigint NOT NULL,
    "PIServiceTypeId" integer NOT NULL
);

-- Projects (inspections), their checklist, staff assignments and tasks.
CREATE TABLE "PI_StatusInformation" (
    "ID" integer PRIMARY KEY,
    "StatusName" text
);
INSERT INTO "PI_StatusInformation" VALUES (1, 'Pending'), (2, 'Completed');

CREATE TABLE "CH_tblChecklist" (
    "ChecklistId" integer PRIMARY KEY,
    "ChecklistName" text
);

CREATE TABLE "CH_tblProjectBasics" (
    "ProjectId" serial PRIMARY KEY,
    "ClientId" integer NOT NULL,
    "ProjectCode" text,
    "ProjectName" text,
    "CreatorUserId" integer,
    "AuditRedirectGUID" uuid,
    "StatusID_PI_StatusInformation" integer REFERENCES "PI_StatusInformation",
    "PIServiceTypeID" integer,
    "EntityId_PI_Entity" bigint,
    "AgendamentorId" integer,
    "ChecklistId" integer,
    "IsEscalationEnabled" boolean NOT NULL DEFAULT false
);

CREATE TABLE "PI_BPMDefinitionActivites" (
    "ID" bigint PRIMARY KEY,
    "IsEscalationEnabled" boolean NOT NULL DEFAULT false
);

CREATE TABLE "PI_BPMActivitiesExecution" (
    "ID" bigserial PRIMARY KEY,
    "ProjectId_CH_tblProjectBasics" integer,
    "EmployeeId_CH_tblEmployeeBasics" integer,
    "Type" text,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "Active" boolean NOT NULL DEFAULT true,
    "StartDate" timestamp NOT NULL,
    "AgendamentorId_CH_tblagendamentor" integer NOT NULL DEFAULT 0,
    "ID_PI_BPMDefinitionActivites" bigint NOT NULL DEFAULT 0
);

CREATE TABLE "TM_Task" (
    "ID" bigserial PRIMARY KEY,
    "TaskTitle" text,
    "DueDate" timestamp NOT NULL,
    "ID_User_Internal_Owner" bigint NOT NULL DEFAULT 0,
    "ID_User_External_Owner" bigint,
    "CreateUserId" bigint NOT NULL DEFAULT 0,
    "StatusType" text,
    "NotificationFor" text,
    "NCDescription" text,
    "AgendamentorId_CH_tblAgendamentor" integer NOT NULL DEFAULT 0,
    "ProjectId" integer NOT NULL,
    "ID_PI_EscalationNCWorkFlow" bigint,
    "CreationDate" timestamp NOT NULL DEFAULT localtimestamp
);

-- Documents whose validity is escalated.
CREATE TABLE "PI_Documents" (
    "ID" uuid PRIMARY KEY,
    "ID_PI_EscalationWorkFlow" bigint,
    "Name" text,
    "Description" text,
    "FileName" text,
    "ValidityDate" timestamp,
    "AlertEmailTo" text,
    "CreatorUserId" integer
);

CREATE TABLE "CH_tblProjectDocuments" (
    "DocumentID" uuid PRIMARY KEY,
    "ID_PI_EscalationWorkFlow" bigint,
    "Name" text,
    "Description" text,
    "DocumentName" text,
    "ValidityDate" timestamp,
    "AlertEmailTo" text,
    "CreatorUserId" integer
);

-- Templates, stored texts, and the queues handed to the mail and notification services.
CREATE TABLE "PI_MailType" (
    "ID" bigserial PRIMARY KEY,
    "EmailTemplateCode" text
);

CREATE TABLE "PI_EmailTemplates" (
    "ID" bigserial PRIMARY KEY,
    "ID_PI_MailType" bigint NOT NULL DEFAULT 0,
    "NotificationType" text,
    "LanguageCode" text,
    "Description" text,
    "MAIL_SUBJECT" text,
    "MAIL_MESSAGE" text,
    "PIServiceTypeId_PI_TblMasterServiceType" integer,
    "ServiceTypeId_CH_tblMastserviceType" integer,
    "FileAttachment" text,
    "Id_PI_EntityType" integer,
    "ClientID" integer
);

CREATE TABLE "PI_Resources" (
    "ResourceKey" text PRIMARY KEY,
    "ResourceValue" text
);

CREATE TABLE "tblMail" (
    "ID" bigserial PRIMARY KEY,
    "ClientID" integer NOT NULL,
    "MailTo" text NOT NULL,
    "MailCC" text,
    "Subject" text,
    "Body" text,
    "AttachmentPath" text,
    "CreationDate" timestamp NOT NULL
);

CREATE TABLE "Notification" (
    "ID" bigserial PRIMARY KEY,
    "UserId" integer NOT NULL,
    "Subject" text,
    "Message" text,
    "NotificationCode" text,
    "Status" text,
    "Type" text,
    "BusinessVerticalId" bigint NOT NULL,
    "AgendamentorId" integer NOT NULL,
    "EntityId" bigint NOT NULL,
    "ProjectId" integer NOT NULL,
    "ProductId" bigint NOT NULL,
    "ID_PI_BPMDefinitionActivites" bigint NOT NULL,
    "ID_PI_BPMActivitiesExecution" bigint NOT NULL,
    "CreationDate" timestamp NOT NULL
);
