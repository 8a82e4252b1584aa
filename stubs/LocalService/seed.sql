-- Seed for the stand-in HUB database (SQLite). Passwords are kept as SHA-256 hex:
-- ada / ada-pass, grace / grace-pass.
CREATE TABLE Users (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    Username TEXT NOT NULL UNIQUE COLLATE NOCASE,
    PasswordHash TEXT NOT NULL
);

CREATE TABLE Clients (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    IsDeleted INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DeliveryWorkflows (
    WorkflowId INTEGER PRIMARY KEY,
    ClientId INTEGER NOT NULL REFERENCES Clients(Id),
    Name TEXT NOT NULL,
    IsHidden INTEGER NOT NULL DEFAULT 0,
    Status INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE CaptureDocuments (
    CaptureDocumentId INTEGER PRIMARY KEY AUTOINCREMENT,
    RobotId INTEGER NOT NULL REFERENCES DeliveryWorkflows(WorkflowId),
    Name TEXT NOT NULL,
    Version TEXT NOT NULL,
    CreatedDate TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')),
    IsPublished INTEGER NOT NULL DEFAULT 0,
    Comments TEXT,
    CreatedBy INTEGER REFERENCES Users(Id),
    PublishedDate TEXT,
    PublishedBy INTEGER REFERENCES Users(Id),
    ComplexityIndex INTEGER
);

INSERT INTO Users (Id, Name, Username, PasswordHash) VALUES
    (1, 'Ada Lovelace', 'ada', '013D32A6CF488FC75255E78A76D107B71DD0FBB96369E30E2604E8B86D90903D'),
    (2, 'Grace Hopper', 'grace', '28D1AA52C68440EDEB3877108441AC4FF01D2F9AD3CBED0D973F964222DBC056');

INSERT INTO Clients (Id, Name, IsDeleted) VALUES
    (1, 'Acme Health', 0),
    (2, 'Former Client', 1),
    (3, 'Hidden Works', 0),
    (4, 'Blue River', 0);

INSERT INTO DeliveryWorkflows (WorkflowId, ClientId, Name, IsHidden, Status) VALUES
    (101, 1, 'Claims Intake', 0, 1),
    (102, 1, 'Retired Claims', 0, 5),
    (103, 1, 'Internal Audit', 1, 1),
    (201, 2, 'Former Billing', 0, 1),
    (301, 3, 'Hidden Payroll', 1, 1),
    (401, 4, 'Member Enrollment', 0, 1);

INSERT INTO CaptureDocuments (RobotId, Name, Version, CreatedDate, IsPublished, Comments, CreatedBy, PublishedDate, PublishedBy, ComplexityIndex) VALUES
    (101, 'Claims Intake.docx', '26.01.05.000', '2026-01-05 09:30:00.000', 1, 'First release', 1, '2026-01-06 10:00:00.000', 2, 14),
    (101, 'Claims Intake.docx', '26.02.10.000', '2026-02-10 14:15:00.000', 0, 'Review fixes', 2, NULL, NULL, 16);

-- A version of today's, so that the next publish of Member Enrollment counts on from it.
INSERT INTO CaptureDocuments (RobotId, Name, Version, Comments, CreatedBy, ComplexityIndex) VALUES
    (401, 'Member Enrollment.docx', substr(strftime('%Y.%m.%d', 'now', 'localtime'), 3) || '.004', 'Draft', 1, 9);
