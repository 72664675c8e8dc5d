CREATE TABLE FirmwareUpdates ([Date] DATETIME, Version TEXT, Target TEXT, Configuration TEXT, FileSize INTEGER, Compressed BOOLEAN, LocalFileUri TEXT, RemoteFileUri TEXT, ProductLine TEXT);
CREATE TABLE Preferences (URIFirmwareUpdate TEXT);
INSERT INTO Preferences (URIFirmwareUpdate) VALUES ('http://localhost/firmware/');
