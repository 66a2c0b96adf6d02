-- A demo company for the service's start (scripts/service.sh): branch MAIN with a sandbox Forte
-- merchant, an accounting period open this month, automated submission on.
INSERT INTO AR_Branch (Branch_Code, Description) VALUES ('MAIN', 'Main branch');
INSERT INTO SEFT_Merchant_Setup (Provider_API, Merchant_Id, Merchant_Name, API_Login, API_Password, Organization_Id, Branch_Code, Test_Service)
VALUES ('FORTE', '100001', 'Demo merchant', 'login', 'secure-key', 'org_300001', 'MAIN', 'Y');
INSERT INTO GL_Accounting_Period (Fiscal_Year, Period, Start_Date, End_Date, Status)
VALUES (YEAR(NOW()), MONTH(NOW()), DATE_FORMAT(NOW(), '%Y-%m-01'), LAST_DAY(NOW()) + INTERVAL 1 DAY - INTERVAL 1 SECOND, 'O');
UPDATE SEFT_Application_Settings SET Automate_Submit_Trans = b'1' WHERE Settings_Id = 1;
