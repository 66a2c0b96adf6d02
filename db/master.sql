-- Master database: the list of company databases that the EFT service runs over.
-- ServerInstanceName overrides ComputerName and DocServerInstanceName overrides Document_Server
-- when non-empty; DataSource is the company database's name.

CREATE TABLE Company (
	Company_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	CompanyName VARCHAR(100) NOT NULL DEFAULT '',
	ComputerName VARCHAR(100) NOT NULL DEFAULT '',
	DataSource VARCHAR(100) NOT NULL DEFAULT '',
	Document_Server VARCHAR(100) NULL,
	ServerInstanceName VARCHAR(100) NOT NULL DEFAULT '',
	DocServerInstanceName VARCHAR(100) NOT NULL DEFAULT ''
);
