-- One company database: the tables, rows and stored procedures that the payment processing
-- library uses.
-- Conventions: Y/N flags are CHAR(1) 'Y'/'N'; SQL Server bit columns are BIT(1); float columns
-- are DOUBLE; money is DECIMAL(18,2). Foreign keys hold 1 for "none", so each referenced table
-- has a row with id 1. Unused dates hold 1899-12-30.

-- ---------------------------------------------------------------------------------------------
-- Lookups
-- ---------------------------------------------------------------------------------------------

CREATE TABLE AR_Branch (
	Branch_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Branch_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	UNIQUE KEY UX_AR_Branch_Code (Branch_Code)
);

CREATE TABLE AR_Category (
	Category_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Category_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	UNIQUE KEY UX_AR_Category_Code (Category_Code)
);

CREATE TABLE GL_Account (
	Account_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Account_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Account_Type_Code VARCHAR(10) NOT NULL DEFAULT '',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	UNIQUE KEY UX_GL_Account_Code (Account_Code)
);

CREATE TABLE AR_Payment_Method (
	Payment_Method_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Payment_Method_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	UNIQUE KEY UX_AR_Payment_Method_Code (Payment_Method_Code)
);

CREATE TABLE AR_Bank (
	Bank_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Routing_Number VARCHAR(50) NOT NULL DEFAULT '',
	Account_Id INT NOT NULL DEFAULT 1,
	Next_Check INT NOT NULL DEFAULT 0,
	Customer_Bank CHAR(1) NOT NULL DEFAULT 'N',
	Check_Form VARCHAR(50) NOT NULL DEFAULT '',
	Base_Currency VARCHAR(50) NOT NULL DEFAULT '',
	UNIQUE KEY UX_AR_Bank_Code (Code)
);

CREATE TABLE AR_Term (
	Term_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Term_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	UNIQUE KEY UX_AR_Term_Code (Term_Code)
);

CREATE TABLE AR_Invoice_Description (
	Inv_Desc_ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Inv_Desc_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	UNIQUE KEY UX_AR_Invoice_Description_Code (Inv_Desc_Code)
);

CREATE TABLE AR_Item (
	Item_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Item_Code VARCHAR(50) NOT NULL,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Account_Id INT NOT NULL DEFAULT 1,
	Category_Id INT NOT NULL DEFAULT 1,
	UNIQUE KEY UX_AR_Item_Code (Item_Code)
);

-- ---------------------------------------------------------------------------------------------
-- Customers and their payment methods
-- ---------------------------------------------------------------------------------------------

CREATE TABLE AR_Customer (
	Customer_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Number VARCHAR(50) NOT NULL,
	Customer_Name VARCHAR(255) NOT NULL DEFAULT '',
	Branch_Id INT NOT NULL DEFAULT 1,
	Print_Cycle_Invoices CHAR(1) NOT NULL DEFAULT 'N',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	UNIQUE KEY UX_AR_Customer_Number (Customer_Number)
);

CREATE TABLE AR_Customer_Bill (
	Customer_Bill_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL DEFAULT 1,
	First_Name VARCHAR(100) NOT NULL DEFAULT '',
	Last_Name VARCHAR(100) NOT NULL DEFAULT '',
	Business_Name VARCHAR(255) NOT NULL DEFAULT '',
	E_Mail VARCHAR(255) NOT NULL DEFAULT '',
	Phone_1 VARCHAR(50) NOT NULL DEFAULT '',
	Address_1 VARCHAR(255) NOT NULL DEFAULT '',
	Address_2 VARCHAR(255) NOT NULL DEFAULT '',
	GE1_Description VARCHAR(100) NOT NULL DEFAULT '',
	GE2_Short VARCHAR(50) NOT NULL DEFAULT '',
	GE3_Description VARCHAR(50) NOT NULL DEFAULT '',
	Country_Id INT NOT NULL DEFAULT 1,
	Is_Primary CHAR(1) NOT NULL DEFAULT 'N',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	Commercial CHAR(1) NOT NULL DEFAULT 'N',
	KEY IX_AR_Customer_Bill_Customer (Customer_Id)
);

CREATE TABLE AR_Customer_Site (
	Customer_Site_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL DEFAULT 1,
	Customer_Bill_Id INT NOT NULL DEFAULT 1,
	Site_Name VARCHAR(255) NOT NULL DEFAULT '',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	KEY IX_AR_Customer_Site_Customer (Customer_Id)
);

-- Column order is the order in which Customer_CCs_Get returns them.
CREATE TABLE AR_Customer_CC (
	Customer_CC_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL DEFAULT 1,
	Card_Type VARCHAR(10) NOT NULL DEFAULT '',
	Card_Number VARCHAR(255) NOT NULL DEFAULT '',
	Expiration_Month VARCHAR(2) NOT NULL DEFAULT '',
	Expiration_Year VARCHAR(4) NOT NULL DEFAULT '',
	Account_Name VARCHAR(255) NOT NULL DEFAULT '',
	Payment_Method_Id INT NOT NULL DEFAULT 1,
	Customer_Address VARCHAR(255) NOT NULL DEFAULT '',
	Customer_PostalCode VARCHAR(50) NOT NULL DEFAULT '',
	Security_Code VARCHAR(10) NOT NULL DEFAULT '',
	UsedForAutoProcess CHAR(1) NOT NULL DEFAULT 'N',
	Auto_Process_Day INT NOT NULL DEFAULT 0,
	Last_Four_Digits VARCHAR(4) NOT NULL DEFAULT '',
	ACH_Direct_Token VARCHAR(100) NOT NULL DEFAULT '',
	UsedForNonRecurAuto CHAR(1) NULL DEFAULT 'N',
	MaxNonRecurAmount DOUBLE NULL DEFAULT 0,
	Days_Past_Invoice_To_Hold INT NOT NULL DEFAULT 0,
	Customer_Bill_Id INT NOT NULL DEFAULT 1,
	Merchant_Id VARCHAR(50) NOT NULL DEFAULT '',
	Procurement_Code VARCHAR(50) NULL DEFAULT '',
	Bit_Options INT NULL DEFAULT 0,
	KEY IX_AR_Customer_CC_Customer (Customer_Id),
	KEY IX_AR_Customer_CC_Token (ACH_Direct_Token)
);

-- Column order is the order in which Customer_Banks_Get returns them.
CREATE TABLE AR_Customer_Bank (
	Customer_Bank_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL DEFAULT 1,
	Bank_Id INT NOT NULL DEFAULT 1,
	Account_Number VARCHAR(255) NOT NULL DEFAULT '',
	Prenote_Required CHAR(1) NOT NULL DEFAULT 'N',
	Prenote_Done CHAR(1) NOT NULL DEFAULT 'N',
	Checking_Or_Savings CHAR(1) NOT NULL DEFAULT 'C',
	Payment_Method_Id INT NOT NULL DEFAULT 1,
	Bank_Account_Name VARCHAR(255) NOT NULL DEFAULT '',
	UsedForAutoProcess CHAR(1) NOT NULL DEFAULT 'N',
	Auto_Process_Day INT NOT NULL DEFAULT 0,
	Last_Four_Digits VARCHAR(4) NOT NULL DEFAULT '',
	Scanned CHAR(1) NOT NULL DEFAULT 'N',
	ACH_Direct_Token VARCHAR(100) NOT NULL DEFAULT '',
	UsedForNonRecurAuto CHAR(1) NULL DEFAULT 'N',
	MaxNonRecurAmount DOUBLE NULL DEFAULT 0,
	Days_Past_Invoice_To_Hold INT NOT NULL DEFAULT 0,
	Customer_Bill_Id INT NOT NULL DEFAULT 1,
	KEY IX_AR_Customer_Bank_Customer (Customer_Id),
	KEY IX_AR_Customer_Bank_Token (ACH_Direct_Token)
);

-- The gateway's customer token per customer and provider scope.
CREATE TABLE AR_ACH_Customer (
	ACH_Customer_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL,
	Provider_Scope VARCHAR(100) NOT NULL,
	Customer_Token VARCHAR(100) NULL,
	UNIQUE KEY UX_AR_ACH_Customer (Customer_Id, Provider_Scope)
);

-- ---------------------------------------------------------------------------------------------
-- Invoices and credits
-- ---------------------------------------------------------------------------------------------

CREATE TABLE AR_Invoice (
	Invoice_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Invoice_Number INT NOT NULL DEFAULT 0,
	Type_JSCO CHAR(1) NOT NULL DEFAULT 'O',
	Customer_Id INT NOT NULL DEFAULT 1,
	Customer_Bill_Id INT NOT NULL DEFAULT 1,
	Customer_Site_Id INT NOT NULL DEFAULT 1,
	Sub_Customer_Site_Id INT NOT NULL DEFAULT 1,
	Invoice_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Posting_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Aging_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Issue_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Category_Id INT NOT NULL DEFAULT 1,
	AR_Account_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Credit DECIMAL(18,2) NOT NULL DEFAULT 0,
	Payment DECIMAL(18,2) NOT NULL DEFAULT 0,
	Net_Due DECIMAL(18,2) NOT NULL DEFAULT 0,
	Tax_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	GST_Tax_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Adv_Dep DECIMAL(18,2) NOT NULL DEFAULT 0,
	Late_Fee_Amt DECIMAL(18,2) NOT NULL DEFAULT 0,
	Term_Id INT NOT NULL DEFAULT 1,
	Inv_Desc_Id INT NOT NULL DEFAULT 1,
	Branch_Id INT NOT NULL DEFAULT 1,
	PO_Number VARCHAR(50) NOT NULL DEFAULT '',
	Salesperson_Code VARCHAR(50) NOT NULL DEFAULT '',
	Department_Code VARCHAR(50) NOT NULL DEFAULT '',
	Job_Code VARCHAR(50) NOT NULL DEFAULT '',
	Alt_TaxGroup_Code VARCHAR(50) NOT NULL DEFAULT '',
	Warehouse_Code VARCHAR(50) NOT NULL DEFAULT '',
	Svc_Start_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Svc_End_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Payment_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Printed_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Memo VARCHAR(1000) NOT NULL DEFAULT '',
	Last_Aging_Bucket INT NOT NULL DEFAULT 1,
	IsFinanceCharge CHAR(1) NOT NULL DEFAULT 'N',
	IsTaxable CHAR(1) NOT NULL DEFAULT 'N',
	In_Print_Queue CHAR(1) NOT NULL DEFAULT 'N',
	In_Email_Queue CHAR(1) NOT NULL DEFAULT 'N',
	Complete CHAR(1) NOT NULL DEFAULT 'Y',
	Has_Pending_EFT CHAR(1) NOT NULL DEFAULT 'N',
	Service_Ticket INT NOT NULL DEFAULT 0,
	Alarm_Account VARCHAR(50) NOT NULL DEFAULT '',
	Contact VARCHAR(100) NOT NULL DEFAULT '',
	Tax_Exempt_Number VARCHAR(50) NOT NULL DEFAULT '',
	GST_Tax_Exempt_Number VARCHAR(50) NOT NULL DEFAULT '',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	Modify_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	KEY IX_AR_Invoice_Number (Invoice_Number),
	KEY IX_AR_Invoice_Customer (Customer_Id)
);

-- The last invoice number handed out by Invoice_Next.
CREATE TABLE AR_Invoice_Counter (
	Counter_Id INT NOT NULL PRIMARY KEY,
	Last_Invoice_Number INT NOT NULL DEFAULT 0
);

CREATE TABLE AR_Invoice_Item (
	Invoice_Item_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Invoice_Id INT NOT NULL DEFAULT 1,
	Customer_Site_Id INT NOT NULL DEFAULT 1,
	Item_Id INT NOT NULL DEFAULT 1,
	Part_Code VARCHAR(50) NOT NULL DEFAULT '',
	Description VARCHAR(1000) NOT NULL DEFAULT '',
	Quantity DOUBLE NOT NULL DEFAULT 1,
	UOM_Code VARCHAR(10) NOT NULL DEFAULT 'EA',
	Rate DECIMAL(18,2) NOT NULL DEFAULT 0,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	PO_Number VARCHAR(50) NOT NULL DEFAULT '',
	Svc_Start DATETIME NOT NULL DEFAULT '1899-12-30',
	Svc_End DATETIME NOT NULL DEFAULT '1899-12-30',
	Job_Install_Id INT NOT NULL DEFAULT 1,
	Job_Equipment_Id INT NOT NULL DEFAULT 1,
	Job_Recurring_Id INT NOT NULL DEFAULT 1,
	Warehouse_Code VARCHAR(50) NOT NULL DEFAULT '',
	Master_Item_Code VARCHAR(50) NOT NULL DEFAULT '',
	Customer_System_Id INT NOT NULL DEFAULT 1,
	Monthly_Royalty DECIMAL(18,2) NOT NULL DEFAULT 0,
	Royalty_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Salesperson_Code VARCHAR(50) NOT NULL DEFAULT '',
	Vendor_Code VARCHAR(50) NOT NULL DEFAULT '',
	Royalty_Start_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Royalty_End_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Royalty_Debit_Acct VARCHAR(50) NOT NULL DEFAULT '',
	Royalty_Credit_Acct VARCHAR(50) NOT NULL DEFAULT '',
	Deferred_Royalty CHAR(1) NOT NULL DEFAULT 'N',
	Post_To_GL CHAR(1) NOT NULL DEFAULT 'Y',
	Memo VARCHAR(1000) NOT NULL DEFAULT '',
	Custom_Text1 VARCHAR(255) NOT NULL DEFAULT '',
	Custom_Text2 VARCHAR(255) NOT NULL DEFAULT '',
	Invoice_Complete CHAR(1) NOT NULL DEFAULT 'Y',
	Bill_Cycle CHAR(1) NOT NULL DEFAULT 'M',
	Cycle_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Service_Ticket_Id INT NOT NULL DEFAULT 1,
	Tax_Exempt CHAR(1) NOT NULL DEFAULT 'N',
	KEY IX_AR_Invoice_Item_Invoice (Invoice_Id)
);

CREATE TABLE AR_Credit (
	Credit_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Credit_Number INT NOT NULL DEFAULT 0,
	Customer_Id INT NOT NULL DEFAULT 1,
	Credit_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Used_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Branch_Id INT NOT NULL DEFAULT 1,
	KEY IX_AR_Credit_Customer (Customer_Id)
);

CREATE TABLE AR_Credit_Detail (
	Credit_Detail_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Credit_Id INT NOT NULL,
	Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Type_IM CHAR(1) NOT NULL DEFAULT 'M',
	Invoice_Id INT NOT NULL DEFAULT 1,
	Misc_Inc_Account_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Category_Id INT NOT NULL DEFAULT 1,
	Reversed CHAR(1) NOT NULL DEFAULT 'N',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	KEY IX_AR_Credit_Detail_Credit (Credit_Id)
);

-- ---------------------------------------------------------------------------------------------
-- EFT transactions
-- ---------------------------------------------------------------------------------------------

CREATE TABLE AR_ACH (
	ACH_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL DEFAULT 1,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Credit_Card CHAR(1) NOT NULL DEFAULT 'N',
	Type_UAIM CHAR(1) NOT NULL DEFAULT 'I',
	Invoice_Id INT NOT NULL DEFAULT 1,
	Misc_Account_Id INT NOT NULL DEFAULT 1,
	Category_Id INT NOT NULL DEFAULT 1,
	Payment_Method_Id INT NOT NULL DEFAULT 1,
	Bank_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Tax_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Submitted CHAR(1) NOT NULL DEFAULT 'N',
	Submit_Date DATETIME NULL,
	Batch_Code VARCHAR(100) NOT NULL DEFAULT '',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	Ready_To_Post VARCHAR(1) NOT NULL DEFAULT 'N',
	Response_Type VARCHAR(5) NOT NULL DEFAULT '',
	Response_Code VARCHAR(50) NOT NULL DEFAULT '',
	Posted CHAR(1) NOT NULL DEFAULT 'N',
	Deposit_Check_Id INT NOT NULL DEFAULT 1,
	ZDeposit_Check_Id INT NOT NULL DEFAULT 1,
	Hold_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Batch_Or_Live VARCHAR(1) NOT NULL DEFAULT 'L',
	Authorization_Code VARCHAR(50) NOT NULL DEFAULT '',
	Trace_Number VARCHAR(100) NULL DEFAULT '',
	Bank_Account VARCHAR(255) NOT NULL DEFAULT '',
	Bank_Account_Name VARCHAR(255) NOT NULL DEFAULT '',
	Checking_Or_Savings VARCHAR(1) NOT NULL DEFAULT '',
	Card_Type VARCHAR(10) NOT NULL DEFAULT '',
	Card_Number VARCHAR(255) NOT NULL DEFAULT '',
	Expiration_Month VARCHAR(2) NOT NULL DEFAULT '',
	Expiration_Year VARCHAR(4) NOT NULL DEFAULT '',
	Name_On_Card VARCHAR(255) NOT NULL DEFAULT '',
	Security_Code VARCHAR(10) NOT NULL DEFAULT '',
	Customer_Address VARCHAR(255) NOT NULL DEFAULT '',
	Customer_PostalCode VARCHAR(50) NOT NULL DEFAULT '',
	Voided CHAR(1) NOT NULL DEFAULT 'N',
	Void_Reason VARCHAR(255) NOT NULL DEFAULT '',
	Last_Four_Digits VARCHAR(4) NOT NULL DEFAULT '',
	Check_Number VARCHAR(50) NULL DEFAULT '',
	Second_Response_Type VARCHAR(5) NOT NULL DEFAULT '',
	Second_Response_Code VARCHAR(50) NOT NULL DEFAULT '',
	Second_Response_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	AVS_Response INT NOT NULL DEFAULT 0,
	ACH_Direct_Token VARCHAR(100) NOT NULL DEFAULT '',
	Merchant_Id VARCHAR(50) NULL DEFAULT '',
	Is_Sale CHAR(1) NOT NULL DEFAULT 'Y',
	Is_Credit CHAR(1) NOT NULL DEFAULT 'N',
	Reversed_ACH_Id INT NOT NULL DEFAULT 1,
	Previous_ACH_Id INT NOT NULL DEFAULT 1,
	Trans_Status VARCHAR(20) NULL DEFAULT 'NONE',
	Trans_Message VARCHAR(1000) NULL DEFAULT '',
	Trans_Reference VARCHAR(100) NULL DEFAULT '',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	JobNumber VARCHAR(50) NULL DEFAULT '',
	Procurement_Code VARCHAR(50) NULL DEFAULT '',
	SettledDate DATETIME NULL,
	Entered_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	KEY IX_AR_ACH_Customer (Customer_Id),
	KEY IX_AR_ACH_Trace (Trace_Number),
	KEY IX_AR_ACH_Reference (Trans_Reference),
	KEY IX_AR_ACH_Status (Trans_Status)
);

CREATE TABLE AR_ACH_Invoice (
	ACH_Invoice_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ACH_Id INT NOT NULL,
	Invoice_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Deposit_Check_Detail_Id INT NOT NULL DEFAULT 1,
	KEY IX_AR_ACH_Invoice_ACH (ACH_Id)
);

CREATE TABLE AR_ACH_Batch (
	ACH_Batch_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Batch_Code VARCHAR(100) NOT NULL,
	Submit_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Submitted_By VARCHAR(50) NOT NULL DEFAULT '',
	Returned CHAR(1) NOT NULL DEFAULT 'N',
	Post_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Posted_By VARCHAR(50) NOT NULL DEFAULT '',
	Deposit_Batch_Id INT NOT NULL DEFAULT 1,
	Archive_File VARCHAR(255) NOT NULL DEFAULT '',
	Type_CAB CHAR(1) NOT NULL DEFAULT 'A',
	Closed CHAR(1) NOT NULL DEFAULT 'N',
	Branch_Id INT NOT NULL DEFAULT 1,
	Hold_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Merchant_Id VARCHAR(50) NOT NULL DEFAULT '',
	Funding_Id VARCHAR(100) NOT NULL DEFAULT '',
	Funding_Status VARCHAR(50) NOT NULL DEFAULT '',
	Funding_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	UNIQUE KEY UX_AR_ACH_Batch_Code (Batch_Code)
);

CREATE TABLE AR_ACH_Dispute (
	Dispute_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ACH_Id INT NOT NULL DEFAULT 1,
	Merchant_Id VARCHAR(50) NOT NULL DEFAULT '',
	Status_Code INT NOT NULL DEFAULT 0,
	Dispute_Number VARCHAR(100) NOT NULL DEFAULT '',
	Dispute_Token VARCHAR(100) NOT NULL,
	Due_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Last_Updated DATETIME NOT NULL DEFAULT '1899-12-30',
	Dispute_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	UNIQUE KEY UX_AR_ACH_Dispute_Token (Dispute_Token),
	KEY IX_AR_ACH_Dispute_ACH (ACH_Id)
);

CREATE TABLE AR_ACH_Document (
	Document_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Document_Token VARCHAR(100) NOT NULL,
	Dispute_Id INT NOT NULL DEFAULT 1,
	Dispute_Token VARCHAR(100) NOT NULL DEFAULT '',
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Filename VARCHAR(255) NOT NULL DEFAULT '',
	User_Code VARCHAR(50) NOT NULL DEFAULT '',
	Upload_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	UNIQUE KEY UX_AR_ACH_Document_Token (Document_Token),
	KEY IX_AR_ACH_Document_Dispute (Dispute_Token)
);

CREATE TABLE AR_ACH_Settlement (
	ACH_Settlement_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ACH_Id INT NOT NULL DEFAULT 1,
	Customer_Number VARCHAR(50) NOT NULL DEFAULT '',
	Merchant_Id VARCHAR(50) NOT NULL DEFAULT '',
	Trace_Number VARCHAR(100) NOT NULL DEFAULT '',
	Reference_Id VARCHAR(100) NOT NULL DEFAULT '',
	Order_Number VARCHAR(100) NOT NULL DEFAULT '',
	Customer_Token VARCHAR(100) NOT NULL DEFAULT '',
	Pay_Method_Token VARCHAR(100) NOT NULL DEFAULT '',
	Posted CHAR(1) NOT NULL DEFAULT 'N',
	Settlement_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Settlement_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Settlement_response VARCHAR(255) NOT NULL DEFAULT '',
	Settlement_Id VARCHAR(100) NOT NULL DEFAULT '',
	Settle_Batch_Id VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE AR_ACH_Update_Log (
	ACH_Update_Log_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Trans_Reference VARCHAR(100) NOT NULL DEFAULT '',
	Trans_Update_Id VARCHAR(50) NOT NULL DEFAULT '',
	Process_Type CHAR(1) NOT NULL DEFAULT 'S',
	Process_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	Existing_Status VARCHAR(20) NOT NULL DEFAULT '',
	New_Status VARCHAR(20) NOT NULL DEFAULT '',
	Trans_Update_Details LONGTEXT NULL,
	KEY IX_AR_ACH_Update_Log_Update (Trans_Update_Id, Process_Type),
	KEY IX_AR_ACH_Update_Log_Date (Process_Date)
);

-- ---------------------------------------------------------------------------------------------
-- Deposits, payment applications
-- ---------------------------------------------------------------------------------------------

-- A bank deposit.
CREATE TABLE AR_Deposit (
	Deposit_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Bank_Account_Id INT NOT NULL DEFAULT 1,
	Deposit_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Items INT NOT NULL DEFAULT 0,
	Reconciled CHAR(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE AR_Deposit_Batch (
	Deposit_Batch_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Description VARCHAR(100) NOT NULL DEFAULT '',
	Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Tape_Total DECIMAL(18,2) NOT NULL DEFAULT 0,
	Entered_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Memo VARCHAR(255) NOT NULL DEFAULT '',
	Ready_To_Deposit CHAR(1) NOT NULL DEFAULT 'N',
	Check_21 CHAR(1) NOT NULL DEFAULT 'N',
	Deposit_Id INT NOT NULL DEFAULT 1,
	Created_By VARCHAR(50) NOT NULL DEFAULT '',
	KEY IX_AR_Deposit_Batch_Description (Description)
);

CREATE TABLE AR_Deposit_Check (
	Deposit_Check_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Deposit_Batch_Id INT NOT NULL DEFAULT 1,
	Transaction_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Payment_Method_Id INT NOT NULL DEFAULT 1,
	Type_CVEO CHAR(1) NOT NULL DEFAULT 'C',
	Customer_Id INT NOT NULL DEFAULT 1,
	Vendor_Code VARCHAR(50) NOT NULL DEFAULT '',
	Employee_Code VARCHAR(50) NOT NULL DEFAULT '',
	Other VARCHAR(255) NOT NULL DEFAULT '',
	Check_Number VARCHAR(50) NOT NULL DEFAULT '',
	Check_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Memo VARCHAR(255) NOT NULL DEFAULT '',
	Branch_Id INT NOT NULL DEFAULT 1,
	Has_Image CHAR(1) NOT NULL DEFAULT 'N',
	ACH_Id INT NOT NULL DEFAULT 1,
	KEY IX_AR_Deposit_Check_Batch (Deposit_Batch_Id),
	KEY IX_AR_Deposit_Check_ACH (ACH_Id)
);

CREATE TABLE AR_Deposit_Check_Detail (
	Deposit_Check_Detail_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Deposit_Batch_Id INT NOT NULL DEFAULT 1,
	Deposit_Check_Id INT NOT NULL DEFAULT 1,
	Type_UAIM CHAR(1) NOT NULL DEFAULT 'M',
	Unapplied_Cash_Id INT NOT NULL DEFAULT 1,
	Advance_Deposit_Id INT NOT NULL DEFAULT 1,
	Invoice_Id INT NOT NULL DEFAULT 1,
	Misc_Inc_Account_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Category_Id INT NOT NULL DEFAULT 1,
	KEY IX_AR_Deposit_Check_Detail_Check (Deposit_Check_Id)
);

CREATE TABLE AR_Unapplied_Cash (
	Unapplied_Cash_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Deposit_Check_Id INT NOT NULL DEFAULT 1,
	Customer_Id INT NOT NULL DEFAULT 1,
	Deposit_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Used_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Branch_Id INT NOT NULL DEFAULT 1,
	Used_Date DATETIME NULL,
	IsReversed CHAR(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE AR_Unapplied_Cash_Detail (
	Unapplied_Cash_Detail_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Unapplied_Cash_Id INT NOT NULL,
	Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Type_AIM CHAR(1) NOT NULL DEFAULT 'I',
	Advance_Deposit_Id INT NOT NULL DEFAULT 1,
	Invoice_Id INT NOT NULL DEFAULT 1,
	Misc_Inc_Account_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Category_Id INT NOT NULL DEFAULT 1,
	Reversed CHAR(1) NOT NULL DEFAULT 'N',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	KEY IX_AR_Unapplied_Cash_Detail_Parent (Unapplied_Cash_Id)
);

CREATE TABLE AR_Advance_Deposit (
	Advance_Deposit_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Deposit_Check_Id INT NOT NULL DEFAULT 1,
	Customer_Id INT NOT NULL DEFAULT 1,
	Deposit_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Job_Number VARCHAR(50) NOT NULL DEFAULT '0',
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Used_Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Branch_Id INT NOT NULL DEFAULT 1,
	Used_Date DATETIME NULL,
	IsReversed CHAR(1) NOT NULL DEFAULT 'N'
);

CREATE TABLE AR_Advance_Deposit_Detail (
	Advance_Deposit_Detail_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Advance_Deposit_Id INT NOT NULL,
	Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Type_UIM CHAR(1) NOT NULL DEFAULT 'I',
	Unapplied_Cash_Id INT NOT NULL DEFAULT 1,
	Invoice_Id INT NOT NULL DEFAULT 1,
	Misc_Inc_Account_Id INT NOT NULL DEFAULT 1,
	Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
	Category_Id INT NOT NULL DEFAULT 1,
	Reversed CHAR(1) NOT NULL DEFAULT 'N',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	KEY IX_AR_Advance_Deposit_Detail_Parent (Advance_Deposit_Id)
);

-- Collection events (Collection_Event_ADD).
CREATE TABLE AR_Acct_CEvt (
	Acct_CEvt_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Customer_Id INT NOT NULL DEFAULT 1,
	Collection_Status_Code VARCHAR(50) NOT NULL DEFAULT '',
	Collection_Activity_Code VARCHAR(50) NOT NULL DEFAULT '',
	Collection_Activity_Id INT NOT NULL DEFAULT 1,
	Posting_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Balance DECIMAL(18,2) NOT NULL DEFAULT 0,
	Payment DECIMAL(18,2) NOT NULL DEFAULT 0,
	KEY IX_AR_Acct_CEvt_Customer (Customer_Id)
);

-- Aging buckets per customer (Customer_Age).
CREATE TABLE AR_Customer_Aging (
	Customer_Id INT NOT NULL PRIMARY KEY,
	Current_Due DECIMAL(18,2) NOT NULL DEFAULT 0,
	Over_30 DECIMAL(18,2) NOT NULL DEFAULT 0,
	Over_60 DECIMAL(18,2) NOT NULL DEFAULT 0,
	Over_90 DECIMAL(18,2) NOT NULL DEFAULT 0,
	Over_120 DECIMAL(18,2) NOT NULL DEFAULT 0,
	Balance DECIMAL(18,2) NOT NULL DEFAULT 0,
	Aged_Date DATETIME NOT NULL DEFAULT '1899-12-30'
);

-- ---------------------------------------------------------------------------------------------
-- General ledger: periods, postings and registers
-- ---------------------------------------------------------------------------------------------

CREATE TABLE GL_Accounting_Period (
	Accounting_Period_ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Fiscal_Year INT NOT NULL,
	Period INT NOT NULL DEFAULT 1,
	Start_Date DATETIME NOT NULL,
	End_Date DATETIME NOT NULL,
	Status CHAR(1) NOT NULL DEFAULT 'F',
	Open_Date DATETIME NULL,
	Close_Date DATETIME NULL,
	Modified_By VARCHAR(50) NOT NULL DEFAULT ''
);

CREATE TABLE GL_Posting_Lock (
	Posting_Lock_Id INT NOT NULL PRIMARY KEY
);

-- A posting session (Posting_Start .. Posting_End).
CREATE TABLE GL_Posting (
	Posting_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Description VARCHAR(255) NOT NULL DEFAULT '',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	Reference VARCHAR(100) NOT NULL DEFAULT '',
	Reg_Type VARCHAR(10) NOT NULL DEFAULT '',
	Start_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	End_Date DATETIME NULL,
	Status CHAR(1) NOT NULL DEFAULT 'O',
	Error_Code VARCHAR(50) NOT NULL DEFAULT '',
	Error_Description VARCHAR(1000) NOT NULL DEFAULT ''
);

-- A register: the GL entries of one posted deposit check or deposit.
CREATE TABLE GL_Register (
	Register_Number INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Posting_Id INT NOT NULL DEFAULT 1,
	Reg_Type VARCHAR(10) NOT NULL DEFAULT '',
	Register_Date DATETIME NOT NULL DEFAULT '1899-12-30',
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Deposit_Check_Id INT NOT NULL DEFAULT 1,
	Deposit_Id INT NOT NULL DEFAULT 1,
	Branch_Id INT NOT NULL DEFAULT 1,
	Single_Deposit CHAR(1) NOT NULL DEFAULT 'N',
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	KEY IX_GL_Register_Check (Deposit_Check_Id)
);

CREATE TABLE GL_Register_Detail (
	Register_Detail_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Register_Number INT NOT NULL,
	Account_Id INT NOT NULL DEFAULT 1,
	Debit DECIMAL(18,2) NOT NULL DEFAULT 0,
	Credit DECIMAL(18,2) NOT NULL DEFAULT 0,
	Memo VARCHAR(255) NOT NULL DEFAULT '',
	KEY IX_GL_Register_Detail_Register (Register_Number)
);

-- ---------------------------------------------------------------------------------------------
-- Setup and settings
-- ---------------------------------------------------------------------------------------------

CREATE TABLE AR_Setup_Defaults (
	Setup_Defaults_Id INT NOT NULL PRIMARY KEY,
	Branch_Id INT NOT NULL DEFAULT 1,
	Term_Id INT NOT NULL DEFAULT 1
);

-- GL accounts of receivables: AR, advance deposits, unapplied cash, and the undeposited funds
-- account that posted payments are debited to.
CREATE TABLE AR_Setup_GL (
	Setup_GL_Id INT NOT NULL PRIMARY KEY,
	AR_Id INT NOT NULL DEFAULT 1,
	Adv_Dep_Id INT NULL DEFAULT 1,
	Unap_Cash_Id INT NULL DEFAULT 1,
	Undeposited_Funds_Id INT NOT NULL DEFAULT 1
);

CREATE TABLE AR_Setup_Processing (
	Setup_Processing_Id INT NOT NULL PRIMARY KEY,
	Returned_Payment_Invoice_Item_Code VARCHAR(50) NOT NULL DEFAULT '',
	Returned_Payment_Invoice_Desc_Code VARCHAR(50) NOT NULL DEFAULT ''
);

CREATE TABLE SS_Setup_Modules (
	Setup_Id INT NOT NULL PRIMARY KEY,
	Use_EFT_API CHAR(1) NULL DEFAULT 'N'
);

-- The EFT application settings (one row).
CREATE TABLE SEFT_Application_Settings (
	Settings_Id INT NOT NULL PRIMARY KEY,
	Automate_Submit_Trans BIT(1) NOT NULL DEFAULT b'0',
	LastUpdatedUserCode VARCHAR(50) NOT NULL DEFAULT '',
	Authorize_Live_Service BIT(1) NOT NULL DEFAULT b'0',
	Authorize_Company_Id INT NOT NULL DEFAULT 0
);

-- The payment gateway merchants. A merchant row serves the branch Branch_Code ('' for every
-- branch); the same Merchant_Id may be set up for several branches.
CREATE TABLE SEFT_Merchant_Setup (
	Setup_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Provider_API VARCHAR(20) NOT NULL DEFAULT 'FORTE',
	Merchant_Id VARCHAR(50) NOT NULL DEFAULT '',
	Merchant_Name VARCHAR(100) NOT NULL DEFAULT '',
	API_Login VARCHAR(100) NOT NULL DEFAULT '',
	API_Password VARCHAR(255) NOT NULL DEFAULT '',
	Organization_Id VARCHAR(50) NOT NULL DEFAULT '',
	Transmit_Id VARCHAR(50) NOT NULL DEFAULT '',
	Legacy_Password VARCHAR(255) NOT NULL DEFAULT '',
	AVS_Password VARCHAR(255) NOT NULL DEFAULT '',
	Batch_Description VARCHAR(100) NOT NULL DEFAULT '',
	Branch_Code VARCHAR(50) NOT NULL DEFAULT '',
	Options VARCHAR(1000) NOT NULL DEFAULT '',
	ACH_Invoice_Msg VARCHAR(255) NOT NULL DEFAULT '',
	ACH_Payment_Method VARCHAR(50) NOT NULL DEFAULT '',
	CC_Invoice_Msg VARCHAR(255) NOT NULL DEFAULT '',
	CC_Payment_Method VARCHAR(50) NOT NULL DEFAULT '',
	PCI_APILoginId VARCHAR(100) NOT NULL DEFAULT '',
	PCI_SecureKey VARCHAR(255) NOT NULL DEFAULT '',
	PCI_Compliant CHAR(1) NOT NULL DEFAULT 'N',
	Card_Update_Service CHAR(1) NOT NULL DEFAULT 'N',
	Funding_Enabled CHAR(1) NOT NULL DEFAULT 'N',
	Send_Branch CHAR(1) NOT NULL DEFAULT 'N',
	Test_Service CHAR(1) NOT NULL DEFAULT 'N',
	Update_Service_Last_Run DATETIME NOT NULL DEFAULT '1899-12-30',
	Inactive CHAR(1) NOT NULL DEFAULT 'N',
	KEY IX_SEFT_Merchant_Setup_Merchant (Merchant_Id)
);

-- Gateway response codes (Forte; IntegraPay).
CREATE TABLE SEFT_ACH_ResponseCodes (
	Code VARCHAR(10) NOT NULL PRIMARY KEY,
	Name VARCHAR(100) NOT NULL DEFAULT '',
	Description VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE SEFT_ACH_IntegraPay_ResponseCodes (
	Code VARCHAR(10) NOT NULL PRIMARY KEY,
	Name VARCHAR(100) NOT NULL DEFAULT '',
	Description VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE SEFT_Reconciliation (
	ReconcileId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	PaymentCompanyId INT NOT NULL,
	TransactionStartTime DATETIME NOT NULL,
	TransactionEndTime DATETIME NOT NULL,
	Status BIT(1) NULL,
	ReconcileStartedOn DATETIME NULL,
	ReconcileEndedOn DATETIME NULL,
	Reason VARCHAR(4000) NULL,
	MerchantId VARCHAR(50) NULL,
	OrganizationId VARCHAR(50) NULL
);

-- User access rights (CS_TP_UserAccessRight): a row grants the user that access index.
CREATE TABLE SS_User_Access (
	User_Id INT NOT NULL,
	Access_Index INT NOT NULL,
	PRIMARY KEY (User_Id, Access_Index)
);

-- Record locks (SEFT_LockTable_Acquire / LockTable_Release).
CREATE TABLE LockTable (
	LockTable_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Table_Name VARCHAR(100) NOT NULL,
	Code VARCHAR(100) NOT NULL,
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	Lock_Time DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	Form VARCHAR(100) NOT NULL DEFAULT '',
	Description VARCHAR(255) NOT NULL DEFAULT '',
	Table_Or_Proc CHAR(1) NOT NULL DEFAULT 'T',
	Application_Id INT NOT NULL DEFAULT 0,
	UNIQUE KEY UX_LockTable (Table_Name, Code)
);

-- Edit audit (Edit_Log_Add).
CREATE TABLE Edit_Log (
	Edit_Log_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Edit_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	UserCode VARCHAR(50) NOT NULL DEFAULT '',
	TableName VARCHAR(100) NOT NULL DEFAULT '',
	Edit_Type_AUD CHAR(1) NOT NULL DEFAULT 'U',
	KeyField VARCHAR(100) NOT NULL DEFAULT '',
	KeyData VARCHAR(255) NOT NULL DEFAULT '',
	SystemComm VARCHAR(1000) NOT NULL DEFAULT '',
	Comments VARCHAR(4000) NOT NULL DEFAULT '',
	Edit_Column VARCHAR(100) NOT NULL DEFAULT '',
	Old_Data VARCHAR(4000) NOT NULL DEFAULT '',
	New_Data VARCHAR(4000) NOT NULL DEFAULT ''
);

-- Error log (ErrorLog_ADD).
CREATE TABLE ErrorLog (
	ErrorLog_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Error_Date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	Description VARCHAR(4000) NOT NULL DEFAULT '',
	ObjectName VARCHAR(255) NOT NULL DEFAULT '',
	MethodName VARCHAR(255) NOT NULL DEFAULT '',
	StoredProc VARCHAR(255) NOT NULL DEFAULT '',
	Sql_Error_Num INT NOT NULL DEFAULT 0,
	HResult_Error INT NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------------------------------------
-- Rows the code relies on: id 1 means "none" in every foreign key, and the setup rows.
-- ---------------------------------------------------------------------------------------------

INSERT INTO AR_Branch (Branch_Id, Branch_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Category (Category_Id, Category_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO GL_Account (Account_Id, Account_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Payment_Method (Payment_Method_Id, Payment_Method_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Bank (Bank_Id, Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Term (Term_Id, Term_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Invoice_Description (Inv_Desc_ID, Inv_Desc_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Item (Item_Id, Item_Code, Description) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Customer (Customer_Id, Customer_Number, Customer_Name) VALUES (1, 'N/A', 'None');
INSERT INTO AR_Customer_Bill (Customer_Bill_Id, Customer_Id) VALUES (1, 1);
INSERT INTO AR_Customer_Site (Customer_Site_Id, Customer_Id, Customer_Bill_Id) VALUES (1, 1, 1);
INSERT INTO AR_Invoice (Invoice_Id, Invoice_Number) VALUES (1, 0);
INSERT INTO AR_Invoice_Counter (Counter_Id, Last_Invoice_Number) VALUES (1, 0);
INSERT INTO AR_Credit (Credit_Id) VALUES (1);
INSERT INTO AR_ACH (ACH_Id, Inactive) VALUES (1, 'Y');
INSERT INTO AR_ACH_Dispute (Dispute_Id, Dispute_Token) VALUES (1, '');
INSERT INTO AR_Deposit (Deposit_Id) VALUES (1);
INSERT INTO AR_Deposit_Batch (Deposit_Batch_Id) VALUES (1);
INSERT INTO AR_Deposit_Check (Deposit_Check_Id) VALUES (1);
INSERT INTO AR_Deposit_Check_Detail (Deposit_Check_Detail_Id) VALUES (1);
INSERT INTO AR_Unapplied_Cash (Unapplied_Cash_Id) VALUES (1);
INSERT INTO AR_Advance_Deposit (Advance_Deposit_Id) VALUES (1);
INSERT INTO GL_Posting (Posting_Id, Status) VALUES (1, 'C');
INSERT INTO GL_Register (Register_Number) VALUES (1);
INSERT INTO GL_Posting_Lock (Posting_Lock_Id) VALUES (1);
INSERT INTO AR_Setup_Defaults (Setup_Defaults_Id, Branch_Id, Term_Id) VALUES (1, 1, 1);
INSERT INTO AR_Setup_GL (Setup_GL_Id, AR_Id, Adv_Dep_Id, Unap_Cash_Id, Undeposited_Funds_Id) VALUES (1, 1, 1, 1, 1);
INSERT INTO AR_Setup_Processing (Setup_Processing_Id, Returned_Payment_Invoice_Item_Code, Returned_Payment_Invoice_Desc_Code) VALUES (1, 'N/A', 'N/A');
INSERT INTO SS_Setup_Modules (Setup_Id, Use_EFT_API) VALUES (1, 'Y');
INSERT INTO SEFT_Application_Settings (Settings_Id) VALUES (1);

-- ---------------------------------------------------------------------------------------------
-- Stored procedures
-- ---------------------------------------------------------------------------------------------

-- Procedure parameters carry the names the callers pass (without '@'). A parameter that a
-- caller may leave out arrives as NULL and takes its default inside. Columns are always written
-- with a table alias, because an unqualified name that equals a parameter's name means the
-- parameter.

DELIMITER //

-- Code-to-id lookups; an unknown or empty code gives 1 ("none").

CREATE FUNCTION Lookup_Customer_Id(customer_number VARCHAR(255)) RETURNS INT READS SQL DATA
	RETURN COALESCE((SELECT c.Customer_Id FROM AR_Customer c WHERE c.Customer_Number = customer_number LIMIT 1), 1)//

CREATE FUNCTION Lookup_Branch_Id(branch_code VARCHAR(255)) RETURNS INT READS SQL DATA
	RETURN COALESCE((SELECT b.Branch_Id FROM AR_Branch b WHERE b.Branch_Code = branch_code LIMIT 1), 1)//

CREATE FUNCTION Lookup_Account_Id(account_code VARCHAR(255)) RETURNS INT READS SQL DATA
	RETURN COALESCE((SELECT g.Account_Id FROM GL_Account g WHERE g.Account_Code = account_code LIMIT 1), 1)//

CREATE FUNCTION Lookup_Category_Id(category_code VARCHAR(255)) RETURNS INT READS SQL DATA
	RETURN COALESCE((SELECT c.Category_Id FROM AR_Category c WHERE c.Category_Code = category_code LIMIT 1), 1)//

CREATE FUNCTION Lookup_Payment_Method_Id(payment_method_code VARCHAR(255)) RETURNS INT READS SQL DATA
	RETURN COALESCE((SELECT m.Payment_Method_Id FROM AR_Payment_Method m WHERE m.Payment_Method_Code = payment_method_code LIMIT 1), 1)//

-- A bank is named by its code (the routing number for banks registered from a customer's
-- account) or by its description.
CREATE FUNCTION Lookup_Bank_Id(bank VARCHAR(255)) RETURNS INT READS SQL DATA
	RETURN COALESCE((SELECT b.Bank_Id FROM AR_Bank b WHERE b.Code = bank LIMIT 1),
		(SELECT b.Bank_Id FROM AR_Bank b WHERE b.Description = bank ORDER BY b.Bank_Id LIMIT 1), 1)//

-- Invoice numbers 0 and 1, empty text and unknown numbers give the placeholder invoice 1.
CREATE FUNCTION Lookup_Invoice_Id(invoice_number VARCHAR(50)) RETURNS INT READS SQL DATA
BEGIN
	IF invoice_number IS NULL OR TRIM(invoice_number) NOT REGEXP '^[0-9]+$' OR CAST(TRIM(invoice_number) AS UNSIGNED) <= 1 THEN
		RETURN 1;
	END IF;
	RETURN COALESCE((SELECT MAX(i.Invoice_Id) FROM AR_Invoice i WHERE i.Invoice_Number = CAST(TRIM(invoice_number) AS UNSIGNED)), 1);
END//

DELIMITER ;

-- The EFT transaction with the names that SEFT_Get_ACHTransactions and
-- SEFT_Get_ACHTransactionByID return (AchTransaction.ReadTransactions). Invoice_Number is text
-- there.
CREATE VIEW SEFT_ACH_Transactions_View AS
SELECT ach.ACH_Id, ach.Customer_Id, cu.Branch_Id, br.Description AS BranchName, br.Branch_Code,
	cu.Customer_Number, cu.Customer_Name, ach.Amount, ach.Type_UAIM,
	CAST(inv.Invoice_Number AS CHAR(11)) AS Invoice_Number, inv.Net_Due,
	ach.Response_Type, ach.Response_Code, ach.Posted, ach.Last_Four_Digits, ach.ACH_Direct_Token,
	ach.Payment_Method_Id, pm.Payment_Method_Code, ach.Card_Type, ach.Merchant_Id,
	ach.Expiration_Month, ach.Expiration_Year, ach.Name_On_Card, ach.Card_Number,
	ach.Submitted, ach.Submit_Date, ach.Hold_Date, ach.Voided, ach.Void_Reason,
	ach.Authorization_Code, ach.Trans_Status, ach.Trans_Message, ach.Trans_Reference,
	ach.Trace_Number, ach.Ready_To_Post, ach.Is_Credit, ach.SettledDate, ach.Inactive,
	ct.Category_Code, gl.Account_Code, ach.Checking_Or_Savings, ach.Bank_Account_Name,
	bk.Routing_Number, ach.Batch_Or_Live, ach.Description AS TransDesc, ach.Batch_Code,
	ach.UserCode, ach.Credit_Card, bk.Code AS BankName, ach.Bank_Account, ach.Security_Code,
	ach.Customer_Address, ach.Customer_PostalCode, ach.Check_Number, ach.Is_Sale,
	ach.AVS_Response, ach.Second_Response_Code, ach.Second_Response_Type,
	ach.Second_Response_Date, ach.ZDeposit_Check_Id, ach.JobNumber,
	COALESCE((SELECT b.Commercial FROM AR_Customer_Bill b
		WHERE b.Customer_Id = ach.Customer_Id AND b.Is_Primary = 'Y'
		ORDER BY b.Customer_Bill_Id LIMIT 1), 'N') AS Commercial,
	CASE WHEN (SELECT COUNT(*) FROM AR_ACH_Invoice ai JOIN AR_Invoice i ON i.Invoice_Id = ai.Invoice_Id
		WHERE ai.ACH_Id = ach.ACH_Id AND i.Type_JSCO <> 'C') = 0 THEN 'Y' ELSE 'N' END AS Is_Recurring,
	ach.Procurement_Code, ach.Tax_Amount, ach.Entered_Date
FROM AR_ACH ach
LEFT JOIN AR_Customer cu ON cu.Customer_Id = ach.Customer_Id
LEFT JOIN AR_Branch br ON br.Branch_Id = cu.Branch_Id
LEFT JOIN AR_Invoice inv ON inv.Invoice_Id = ach.Invoice_Id
LEFT JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = ach.Payment_Method_Id
LEFT JOIN AR_Category ct ON ct.Category_Id = ach.Category_Id
LEFT JOIN GL_Account gl ON gl.Account_Id = ach.Misc_Account_Id
LEFT JOIN AR_Bank bk ON bk.Bank_Id = ach.Bank_Id;

DELIMITER //

-- ---------------------------------------------------------------------------------------------
-- A. EFT transactions (AR_ACH)
-- ---------------------------------------------------------------------------------------------

-- A filtered, optionally paged list of transactions. BranchID 0 means every branch; empty
-- CreditCard, MerchantId and Status filters are left out. FilterWhere is added as a condition
-- and OrderByClause replaces the order (the ACH id, or the hold date when IsOrderByDateField).
-- TotalRows and TotalAmount (credits counted negative) cover the whole filtered set.
CREATE PROCEDURE SEFT_Get_ACHTransactions(IN BranchID INT, IN HoldDate DATETIME, IN CreditCard VARCHAR(10),
	IN MerchantId VARCHAR(255), IN Status VARCHAR(50), IN ApplyPaging VARCHAR(10), IN PageNum INT,
	IN PageRows INT, IN IncludeInactive VARCHAR(10), IN FilterWhere TEXT, IN OrderByClause TEXT,
	IN IsOrderByDateField BOOLEAN, OUT TotalRows INT, OUT TotalAmount DECIMAL(19,4))
BEGIN
	DECLARE v_where TEXT DEFAULT ' WHERE v.ACH_Id > 1';
	DECLARE v_order TEXT DEFAULT ' ORDER BY v.ACH_Id';
	DECLARE v_limit TEXT DEFAULT '';

	-- The values reach the statement as the variables it reads, not as its text.
	SET @seft_branch = BranchID, @seft_hold = HoldDate, @seft_card = CreditCard, @seft_merchant = MerchantId, @seft_status = Status;
	IF COALESCE(BranchID, 0) <> 0 THEN
		SET v_where = CONCAT(v_where, ' AND v.Branch_Id = @seft_branch');
	END IF;
	IF HoldDate IS NOT NULL AND HoldDate > '1900-01-01' THEN
		SET v_where = CONCAT(v_where, ' AND v.Hold_Date <= @seft_hold');
	END IF;
	IF COALESCE(CreditCard, '') <> '' THEN
		SET v_where = CONCAT(v_where, ' AND v.Credit_Card = @seft_card');
	END IF;
	IF COALESCE(MerchantId, '') <> '' THEN
		SET v_where = CONCAT(v_where, ' AND v.Merchant_Id = @seft_merchant');
	END IF;
	IF COALESCE(Status, '') <> '' THEN
		SET v_where = CONCAT(v_where, ' AND v.Trans_Status = @seft_status');
	END IF;
	IF COALESCE(IncludeInactive, 'N') <> 'Y' THEN
		SET v_where = CONCAT(v_where, ' AND v.Inactive <> ''Y''');
	END IF;
	IF TRIM(COALESCE(FilterWhere, '')) <> '' THEN
		SET v_where = CONCAT(v_where, ' AND (', FilterWhere, ')');
	END IF;

	IF TRIM(COALESCE(OrderByClause, '')) <> '' THEN
		SET v_order = CONCAT(' ORDER BY ', OrderByClause);
	ELSEIF COALESCE(IsOrderByDateField, FALSE) THEN
		SET v_order = ' ORDER BY v.Hold_Date, v.ACH_Id';
	END IF;
	IF COALESCE(ApplyPaging, 'N') = 'Y' AND COALESCE(PageRows, 0) > 0 THEN
		SET v_limit = CONCAT(' LIMIT ', (GREATEST(COALESCE(PageNum, 1), 1) - 1) * PageRows, ', ', PageRows);
	END IF;

	SET @seft_sql = CONCAT('SELECT COUNT(*), COALESCE(SUM(CASE WHEN v.Is_Credit = ''Y'' THEN -v.Amount ELSE v.Amount END), 0) ',
		'INTO @seft_rows, @seft_amount FROM SEFT_ACH_Transactions_View v', v_where);
	PREPARE seft_stmt FROM @seft_sql;
	EXECUTE seft_stmt;
	DEALLOCATE PREPARE seft_stmt;
	SET TotalRows = @seft_rows;
	SET TotalAmount = @seft_amount;

	SET @seft_sql = CONCAT('SELECT v.* FROM SEFT_ACH_Transactions_View v', v_where, v_order, v_limit);
	PREPARE seft_stmt FROM @seft_sql;
	EXECUTE seft_stmt;
	DEALLOCATE PREPARE seft_stmt;
END//

CREATE PROCEDURE SEFT_Get_ACHTransactionByID(IN achId INT)
BEGIN
	SELECT v.* FROM SEFT_ACH_Transactions_View v WHERE v.ACH_Id = achId;
END//

-- One transaction with its card or bank details. Invoice_Number is the transaction's invoice,
-- or else the first of its ACH invoices.
CREATE PROCEDURE SEFT_Get_ACHTransactionDetail(IN ach_id INT)
BEGIN
	SELECT ach.ACH_Id AS Ach_Id,
		CASE WHEN inv.Invoice_Number > 1 THEN inv.Invoice_Number
			ELSE COALESCE((SELECT i.Invoice_Number FROM AR_ACH_Invoice ai JOIN AR_Invoice i ON i.Invoice_Id = ai.Invoice_Id
				WHERE ai.ACH_Id = ach.ACH_Id ORDER BY ai.ACH_Invoice_Id LIMIT 1), 0) END AS Invoice_Number,
		ach.Payment_Method_Id, ach.ACH_Direct_Token, ach.Authorization_Code, ach.Trace_Number,
		ach.Type_UAIM, ach.Description AS AchDescription, ach.Credit_Card, ach.Last_Four_Digits,
		ach.Amount, ach.Tax_Amount, ach.Hold_Date, ach.Submit_Date, ach.Card_Number, ach.Card_Type,
		ach.Expiration_Month, ach.Expiration_Year, ach.Name_On_Card, ach.Procurement_Code,
		bk.Code, ach.Bank_Account
	FROM AR_ACH ach
	LEFT JOIN AR_Invoice inv ON inv.Invoice_Id = ach.Invoice_Id
	LEFT JOIN AR_Bank bk ON bk.Bank_Id = ach.Bank_Id
	WHERE ach.ACH_Id = ach_id;
END//

-- Adds a transaction, resolving the codes to ids. The trace number is also the transaction
-- reference (settlement looks the row up by it).
CREATE PROCEDURE SEFT_ACH_ADD(IN customer_number VARCHAR(255), IN description VARCHAR(255),
	IN credit_card VARCHAR(10), IN type_uaim VARCHAR(10), IN invoice_number INT,
	IN misc_account_code VARCHAR(255), IN amount DECIMAL(19,4), IN submitted VARCHAR(10),
	IN submit_date DATETIME, IN batch_code VARCHAR(255), IN usercode VARCHAR(255),
	IN ready_to_post VARCHAR(10), IN response_type VARCHAR(10), IN response_code VARCHAR(255),
	IN posted VARCHAR(10), IN hold_date DATETIME, IN category_code VARCHAR(255),
	IN batch_or_live VARCHAR(10), IN authorization_code VARCHAR(255), IN trace_number VARCHAR(255),
	IN bankname VARCHAR(255), IN bank_account VARCHAR(255), IN bank_account_name VARCHAR(255),
	IN checking_or_savings VARCHAR(10), IN card_type VARCHAR(50), IN card_number VARCHAR(255),
	IN expiration_month VARCHAR(10), IN expiration_year VARCHAR(10), IN name_on_card VARCHAR(255),
	IN security_code VARCHAR(50), IN payment_method VARCHAR(255), IN customer_address VARCHAR(255),
	IN customer_postal VARCHAR(50), IN last_four VARCHAR(10), IN check_number VARCHAR(255),
	IN ach_direct_token VARCHAR(255), IN merchant_id VARCHAR(255), IN is_sale VARCHAR(10),
	IN is_credit VARCHAR(10), IN transStatus VARCHAR(50), IN jobNumber VARCHAR(255),
	IN procurement_code VARCHAR(255), OUT ach_id INT)
BEGIN
	INSERT INTO AR_ACH (Customer_Id, Description, Credit_Card, Type_UAIM, Invoice_Id, Misc_Account_Id,
		Category_Id, Payment_Method_Id, Bank_Id, Amount, Submitted, Submit_Date, Batch_Code, UserCode,
		Ready_To_Post, Response_Type, Response_Code, Posted, Hold_Date, Batch_Or_Live,
		Authorization_Code, Trace_Number, Trans_Reference, Bank_Account, Bank_Account_Name,
		Checking_Or_Savings, Card_Type, Card_Number, Expiration_Month, Expiration_Year, Name_On_Card,
		Security_Code, Customer_Address, Customer_PostalCode, Last_Four_Digits, Check_Number,
		ACH_Direct_Token, Merchant_Id, Is_Sale, Is_Credit, Trans_Status, JobNumber, Procurement_Code,
		Entered_Date)
	VALUES (Lookup_Customer_Id(customer_number), COALESCE(description, ''), COALESCE(credit_card, 'N'),
		COALESCE(NULLIF(type_uaim, ''), 'I'), Lookup_Invoice_Id(invoice_number),
		Lookup_Account_Id(misc_account_code), Lookup_Category_Id(category_code),
		Lookup_Payment_Method_Id(payment_method), Lookup_Bank_Id(bankname), COALESCE(amount, 0),
		COALESCE(submitted, 'N'), IF(submit_date < '1900-01-01', NULL, submit_date),
		COALESCE(batch_code, ''), COALESCE(usercode, ''), COALESCE(ready_to_post, 'N'),
		COALESCE(response_type, ''), COALESCE(response_code, ''), COALESCE(posted, 'N'),
		COALESCE(hold_date, CURDATE()), COALESCE(batch_or_live, 'L'), COALESCE(authorization_code, ''),
		COALESCE(trace_number, ''), COALESCE(trace_number, ''), COALESCE(bank_account, ''),
		COALESCE(bank_account_name, ''), COALESCE(checking_or_savings, ''), COALESCE(card_type, ''),
		COALESCE(card_number, ''), COALESCE(expiration_month, ''), COALESCE(expiration_year, ''),
		COALESCE(name_on_card, ''), COALESCE(security_code, ''), COALESCE(customer_address, ''),
		COALESCE(customer_postal, ''), COALESCE(last_four, ''), COALESCE(check_number, ''),
		COALESCE(ach_direct_token, ''), COALESCE(merchant_id, ''), COALESCE(is_sale, 'Y'),
		COALESCE(is_credit, 'N'), COALESCE(NULLIF(transStatus, ''), 'NONE'), COALESCE(jobNumber, ''),
		COALESCE(procurement_code, ''), NOW());
	SET ach_id = LAST_INSERT_ID();
END//

-- Adds a transaction from the desktop's Transaction (no invoice; its invoices are ACH invoices).
CREATE PROCEDURE ACH_Add(IN customer_number VARCHAR(255), IN description VARCHAR(255),
	IN credit_card VARCHAR(10), IN type_uaim VARCHAR(10), IN misc_account_code VARCHAR(255),
	IN amount DECIMAL(19,4), IN submitted VARCHAR(10), IN submit_Date DATETIME,
	IN batch_code VARCHAR(255), IN usercode VARCHAR(255), IN ready_to_post VARCHAR(10),
	IN response_type VARCHAR(10), IN response_code VARCHAR(255), IN posted VARCHAR(10),
	IN hold_date DATETIME, IN category_code VARCHAR(255), IN batch_or_live VARCHAR(10),
	IN authorization_code VARCHAR(255), IN trace_number VARCHAR(255), IN bankname VARCHAR(255),
	IN bank_account VARCHAR(255), IN bank_account_name VARCHAR(255), IN checking_or_savings VARCHAR(10),
	IN card_type VARCHAR(50), IN card_number VARCHAR(255), IN expiration_month VARCHAR(10),
	IN expiration_year VARCHAR(10), IN name_on_Card VARCHAR(255), IN security_code VARCHAR(50),
	IN payment_method VARCHAR(255), IN customer_address VARCHAR(255), IN customer_postal VARCHAR(50),
	IN last_four VARCHAR(10), IN check_number VARCHAR(255), IN ach_direct_token VARCHAR(255),
	IN merchant_id VARCHAR(255), IN is_Sale VARCHAR(10), IN is_credit VARCHAR(10),
	IN procurement_code VARCHAR(255), IN job_number VARCHAR(255), OUT ach_id INT)
BEGIN
	CALL SEFT_ACH_ADD(customer_number, description, credit_card, type_uaim, NULL, misc_account_code,
		amount, submitted, submit_Date, batch_code, usercode, ready_to_post,
		response_type, response_code, posted, hold_date, category_code, batch_or_live,
		authorization_code, trace_number, bankname, bank_account, bank_account_name,
		checking_or_savings, card_type, card_number, expiration_month, expiration_year, name_on_Card,
		security_code, payment_method, customer_address, customer_postal, last_four, check_number,
		ach_direct_token, merchant_id, is_Sale, is_credit, 'READY', job_number, procurement_code, ach_id);
END//

-- Updates a transaction. The two callers name some parameters differently
-- (second_response_* / second_*, merchant_id / merchantId); a parameter that is not sent keeps
-- the column's value, except the submit date, which both callers always send.
CREATE PROCEDURE ACH_Upd(IN ach_id INT, IN customer_number VARCHAR(255), IN description VARCHAR(255),
	IN credit_card VARCHAR(10), IN type_uaim VARCHAR(10), IN misc_account_code VARCHAR(255),
	IN amount DECIMAL(19,4), IN submitted VARCHAR(10), IN submit_date DATETIME,
	IN batch_code VARCHAR(255), IN usercode VARCHAR(255), IN ready_to_post VARCHAR(10),
	IN response_type VARCHAR(10), IN response_code VARCHAR(255), IN posted VARCHAR(10),
	IN hold_date DATETIME, IN category_code VARCHAR(255), IN batch_or_live VARCHAR(10),
	IN authorization_code VARCHAR(255), IN trace_number VARCHAR(255), IN bankname VARCHAR(255),
	IN bank_account VARCHAR(255), IN bank_account_name VARCHAR(255), IN checking_or_savings VARCHAR(10),
	IN card_type VARCHAR(50), IN card_number VARCHAR(255), IN expiration_month VARCHAR(10),
	IN expiration_year VARCHAR(10), IN name_on_card VARCHAR(255), IN security_code VARCHAR(50),
	IN payment_method VARCHAR(255), IN customer_address VARCHAR(255), IN customer_postal VARCHAR(50),
	IN voided VARCHAR(10), IN void_message VARCHAR(255), IN last_four VARCHAR(10),
	IN check_number VARCHAR(255), IN avs_response VARCHAR(50), IN second_response_code VARCHAR(255),
	IN second_response_type VARCHAR(10), IN second_response_date DATETIME, IN second_code VARCHAR(255),
	IN second_type VARCHAR(10), IN second_date DATETIME, IN ach_direct_token VARCHAR(255),
	IN merchant_id VARCHAR(255), IN merchantId VARCHAR(255), IN jobNumber VARCHAR(255),
	IN procurement_code VARCHAR(255))
BEGIN
	UPDATE AR_ACH a SET
		a.Customer_Id = IF(customer_number IS NULL, a.Customer_Id, Lookup_Customer_Id(customer_number)),
		a.Description = COALESCE(description, a.Description),
		a.Credit_Card = COALESCE(credit_card, a.Credit_Card),
		a.Type_UAIM = COALESCE(NULLIF(type_uaim, ''), a.Type_UAIM),
		a.Misc_Account_Id = IF(misc_account_code IS NULL, a.Misc_Account_Id, Lookup_Account_Id(misc_account_code)),
		a.Amount = COALESCE(amount, a.Amount),
		a.Submitted = COALESCE(submitted, a.Submitted),
		a.Submit_Date = IF(submit_date < '1900-01-01', NULL, submit_date),
		a.Batch_Code = COALESCE(batch_code, a.Batch_Code),
		a.UserCode = COALESCE(usercode, a.UserCode),
		a.Ready_To_Post = COALESCE(ready_to_post, a.Ready_To_Post),
		a.Response_Type = COALESCE(response_type, a.Response_Type),
		a.Response_Code = COALESCE(response_code, a.Response_Code),
		a.Posted = COALESCE(posted, a.Posted),
		a.Hold_Date = COALESCE(hold_date, a.Hold_Date),
		a.Category_Id = IF(category_code IS NULL, a.Category_Id, Lookup_Category_Id(category_code)),
		a.Batch_Or_Live = COALESCE(batch_or_live, a.Batch_Or_Live),
		a.Authorization_Code = COALESCE(authorization_code, a.Authorization_Code),
		a.Trace_Number = COALESCE(trace_number, a.Trace_Number),
		a.Bank_Id = IF(bankname IS NULL, a.Bank_Id, Lookup_Bank_Id(bankname)),
		a.Bank_Account = COALESCE(bank_account, a.Bank_Account),
		a.Bank_Account_Name = COALESCE(bank_account_name, a.Bank_Account_Name),
		a.Checking_Or_Savings = COALESCE(checking_or_savings, a.Checking_Or_Savings),
		a.Card_Type = COALESCE(card_type, a.Card_Type),
		a.Card_Number = COALESCE(card_number, a.Card_Number),
		a.Expiration_Month = COALESCE(expiration_month, a.Expiration_Month),
		a.Expiration_Year = COALESCE(expiration_year, a.Expiration_Year),
		a.Name_On_Card = COALESCE(name_on_card, a.Name_On_Card),
		a.Security_Code = COALESCE(security_code, a.Security_Code),
		a.Payment_Method_Id = IF(payment_method IS NULL, a.Payment_Method_Id, Lookup_Payment_Method_Id(payment_method)),
		a.Customer_Address = COALESCE(customer_address, a.Customer_Address),
		a.Customer_PostalCode = COALESCE(customer_postal, a.Customer_PostalCode),
		a.Voided = COALESCE(voided, a.Voided),
		a.Void_Reason = COALESCE(void_message, a.Void_Reason),
		a.Last_Four_Digits = COALESCE(last_four, a.Last_Four_Digits),
		a.Check_Number = COALESCE(check_number, a.Check_Number),
		a.AVS_Response = IF(TRIM(avs_response) REGEXP '^-?[0-9]+$', CAST(TRIM(avs_response) AS SIGNED), a.AVS_Response),
		a.Second_Response_Code = COALESCE(second_code, second_response_code, a.Second_Response_Code),
		a.Second_Response_Type = COALESCE(second_type, second_response_type, a.Second_Response_Type),
		a.Second_Response_Date = COALESCE(second_date, second_response_date, a.Second_Response_Date),
		a.ACH_Direct_Token = COALESCE(ach_direct_token, a.ACH_Direct_Token),
		a.Merchant_Id = COALESCE(merchantId, merchant_id, a.Merchant_Id),
		a.JobNumber = COALESCE(jobNumber, a.JobNumber),
		a.Procurement_Code = COALESCE(procurement_code, a.Procurement_Code)
	WHERE a.ACH_Id = ach_id;
END//

CREATE PROCEDURE ACH_Submit(IN ach_id INT, IN submit_date DATETIME, IN batch_code VARCHAR(255), IN user_code VARCHAR(255))
BEGIN
	UPDATE AR_ACH a SET a.Submitted = 'Y', a.Submit_Date = COALESCE(submit_date, NOW()),
		a.Batch_Code = COALESCE(batch_code, a.Batch_Code), a.UserCode = COALESCE(user_code, a.UserCode)
	WHERE a.ACH_Id = ach_id;
END//

-- Records the gateway's response: the first response while none is stored, the second one
-- (dated today) after that. The card details are written only when given.
CREATE PROCEDURE ACH_Response(IN ach_id INT, IN response_type VARCHAR(10), IN response_code VARCHAR(255),
	IN readytopost VARCHAR(10), IN authcode VARCHAR(255), IN trace_number VARCHAR(255),
	IN card_type VARCHAR(50), IN last_four VARCHAR(10), IN exp_month VARCHAR(10), IN exp_year VARCHAR(10))
BEGIN
	UPDATE AR_ACH a SET
		a.Second_Response_Type = IF(TRIM(a.Response_Type) = '', a.Second_Response_Type, COALESCE(response_type, '')),
		a.Second_Response_Code = IF(TRIM(a.Response_Type) = '', a.Second_Response_Code, COALESCE(response_code, '')),
		a.Second_Response_Date = IF(TRIM(a.Response_Type) = '', a.Second_Response_Date, CURDATE()),
		a.Response_Code = IF(TRIM(a.Response_Type) = '', COALESCE(response_code, ''), a.Response_Code),
		a.Response_Type = IF(TRIM(a.Response_Type) = '', COALESCE(response_type, ''), a.Response_Type),
		a.Ready_To_Post = COALESCE(readytopost, a.Ready_To_Post),
		a.Authorization_Code = COALESCE(authcode, a.Authorization_Code),
		a.Trace_Number = COALESCE(trace_number, a.Trace_Number),
		a.Card_Type = COALESCE(NULLIF(card_type, ''), a.Card_Type),
		a.Last_Four_Digits = COALESCE(NULLIF(last_four, ''), a.Last_Four_Digits),
		a.Expiration_Month = COALESCE(NULLIF(exp_month, ''), a.Expiration_Month),
		a.Expiration_Year = COALESCE(NULLIF(exp_year, ''), a.Expiration_Year)
	WHERE a.ACH_Id = ach_id;
END//

-- Posts the transaction: ties it to its deposit check, marks it posted and writes the check's
-- register entries.
CREATE PROCEDURE ACH_Post(IN ach_id INT, IN deposit_check_id INT)
BEGIN
	DECLARE v_register INT;
	UPDATE AR_ACH a SET a.Deposit_Check_Id = deposit_check_id, a.Posted = 'Y' WHERE a.ACH_Id = ach_id;
	UPDATE AR_Deposit_Check c SET c.ACH_Id = ach_id WHERE c.Deposit_Check_Id = deposit_check_id AND c.ACH_Id = 1;
	CALL Register_For_Deposit_Check_Write(deposit_check_id, v_register);
END//

-- Posts a previously funded (Z) transaction against its reversal deposit check.
CREATE PROCEDURE ACH_ZPost(IN ach_id INT, IN deposit_check_id INT)
BEGIN
	UPDATE AR_ACH a SET a.ZDeposit_Check_Id = deposit_check_id WHERE a.ACH_Id = ach_id;
END//

-- The settlement result for the transaction with that reference. The response code and type,
-- when given, become the second response, dated with the settlement date.
CREATE PROCEDURE SEFT_ACH_UpdateSettlementResponse(IN trans_reference VARCHAR(255), IN trans_status VARCHAR(50),
	IN trans_message VARCHAR(4000), IN settledDate DATETIME, IN responseCode VARCHAR(255), IN responseType VARCHAR(10))
BEGIN
	DECLARE v_date DATETIME DEFAULT COALESCE(settledDate, NOW());
	DECLARE v_code VARCHAR(255) DEFAULT TRIM(COALESCE(responseCode, ''));
	DECLARE v_type VARCHAR(10) DEFAULT TRIM(COALESCE(responseType, ''));
	UPDATE AR_ACH a SET
		a.Trans_Status = COALESCE(trans_status, a.Trans_Status),
		a.Trans_Message = COALESCE(trans_message, a.Trans_Message),
		a.SettledDate = v_date,
		a.Second_Response_Code = IF(v_code = '', a.Second_Response_Code, v_code),
		a.Second_Response_Type = IF(v_type = '', a.Second_Response_Type, v_type),
		a.Second_Response_Date = IF(v_code = '' AND v_type = '', a.Second_Response_Date, v_date)
	WHERE a.Trans_Reference = trans_reference AND trans_reference <> '' AND a.ACH_Id > 1;
END//

CREATE PROCEDURE SEFT_ACH_Update_Token(IN ach_id INT, IN new_token VARCHAR(255))
BEGIN
	UPDATE AR_ACH a SET a.ACH_Direct_Token = COALESCE(new_token, '') WHERE a.ACH_Id = ach_id;
END//

CREATE PROCEDURE SEFT_AchTransactionInactivate(IN ach_id INT)
BEGIN
	UPDATE AR_ACH a SET a.Inactive = 'Y' WHERE a.ACH_Id = ach_id;
END//

CREATE PROCEDURE SEFT_ACH_Trans_Submitted(IN ach_id INT, IN Submitted VARCHAR(10), IN trans_reference VARCHAR(255),
	IN trans_status VARCHAR(50), IN trans_message VARCHAR(4000))
BEGIN
	UPDATE AR_ACH a SET a.Submitted = COALESCE(Submitted, 'Y'),
		a.Trans_Reference = COALESCE(trans_reference, a.Trans_Reference),
		a.Trans_Status = COALESCE(trans_status, a.Trans_Status),
		a.Trans_Message = COALESCE(trans_message, a.Trans_Message)
	WHERE a.ACH_Id = ach_id;
END//

-- Puts the customer's stored card on the transaction.
CREATE PROCEDURE SEFT_ACH_Transaction_CC_Update(IN ach_id INT, IN customerCCId INT, IN description VARCHAR(255), IN holdDate DATETIME)
BEGIN
	UPDATE AR_ACH a JOIN AR_Customer_CC cc ON cc.Customer_CC_Id = customerCCId SET
		a.Credit_Card = 'Y', a.ACH_Direct_Token = cc.ACH_Direct_Token, a.Card_Type = cc.Card_Type,
		a.Card_Number = cc.Card_Number, a.Expiration_Month = cc.Expiration_Month,
		a.Expiration_Year = cc.Expiration_Year, a.Name_On_Card = cc.Account_Name,
		a.Last_Four_Digits = cc.Last_Four_Digits, a.Payment_Method_Id = cc.Payment_Method_Id,
		a.Customer_Address = cc.Customer_Address, a.Customer_PostalCode = cc.Customer_PostalCode,
		a.Security_Code = cc.Security_Code, a.Procurement_Code = COALESCE(cc.Procurement_Code, ''),
		a.Bank_Id = 1, a.Bank_Account = '', a.Bank_Account_Name = '', a.Checking_Or_Savings = '',
		a.Description = COALESCE(description, a.Description), a.Hold_Date = COALESCE(holdDate, a.Hold_Date)
	WHERE a.ACH_Id = ach_id;
END//

-- Puts the customer's stored bank account on the transaction.
CREATE PROCEDURE SEFT_ACH_Transaction_Bank_Update(IN ach_id INT, IN customerBankId INT, IN description VARCHAR(255), IN holdDate DATETIME)
BEGIN
	UPDATE AR_ACH a JOIN AR_Customer_Bank cb ON cb.Customer_Bank_Id = customerBankId SET
		a.Credit_Card = 'N', a.ACH_Direct_Token = cb.ACH_Direct_Token, a.Bank_Id = cb.Bank_Id,
		a.Bank_Account = cb.Account_Number, a.Bank_Account_Name = cb.Bank_Account_Name,
		a.Checking_Or_Savings = cb.Checking_Or_Savings, a.Last_Four_Digits = cb.Last_Four_Digits,
		a.Payment_Method_Id = cb.Payment_Method_Id, a.Card_Type = '', a.Card_Number = '',
		a.Expiration_Month = '', a.Expiration_Year = '', a.Name_On_Card = '', a.Security_Code = '',
		a.Procurement_Code = '',
		a.Description = COALESCE(description, a.Description), a.Hold_Date = COALESCE(holdDate, a.Hold_Date)
	WHERE a.ACH_Id = ach_id;
END//

-- Adds the refund of a transaction: a credit copy of it for the refund amount, with the
-- gateway's answer. returnMsg is empty on success and says why otherwise.
CREATE PROCEDURE SEFT_ACH_Trans_Refund(IN achId INT, IN refundAmt DECIMAL(19,4), IN authCode VARCHAR(255),
	IN tranStatus VARCHAR(50), IN tranRef VARCHAR(255), IN tranMsg VARCHAR(4000), IN userCode VARCHAR(255),
	OUT returnMsg VARCHAR(200))
proc: BEGIN
	DECLARE v_amount DECIMAL(18,2);
	SELECT a.Amount INTO v_amount FROM AR_ACH a WHERE a.ACH_Id = achId AND achId > 1;
	IF v_amount IS NULL THEN
		SET returnMsg = CONCAT('ACH Id ', COALESCE(achId, 0), ' was not found.');
		LEAVE proc;
	END IF;
	IF COALESCE(refundAmt, 0) <= 0 OR refundAmt > v_amount THEN
		SET returnMsg = CONCAT('Refund amount ', COALESCE(refundAmt, 0), ' is not between 0 and ', v_amount, ' for ACH Id ', achId, '.');
		LEAVE proc;
	END IF;
	INSERT INTO AR_ACH (Customer_Id, Description, Credit_Card, Type_UAIM, Invoice_Id, Misc_Account_Id,
		Category_Id, Payment_Method_Id, Bank_Id, Amount, Tax_Amount, Submitted, Submit_Date, Batch_Code,
		UserCode, Ready_To_Post, Response_Type, Response_Code, Posted, Hold_Date, Batch_Or_Live,
		Authorization_Code, Trace_Number, Bank_Account, Bank_Account_Name, Checking_Or_Savings, Card_Type,
		Card_Number, Expiration_Month, Expiration_Year, Name_On_Card, Security_Code, Customer_Address,
		Customer_PostalCode, Last_Four_Digits, Check_Number, ACH_Direct_Token, Merchant_Id, Is_Sale,
		Is_Credit, Previous_ACH_Id, Trans_Status, Trans_Message, Trans_Reference, JobNumber,
		Procurement_Code, Entered_Date)
	SELECT a.Customer_Id, a.Description, a.Credit_Card, 'M', 1, a.Misc_Account_Id,
		a.Category_Id, a.Payment_Method_Id, a.Bank_Id, refundAmt, 0, 'Y', NOW(), a.Batch_Code,
		COALESCE(userCode, a.UserCode), 'N', '', '', 'N', CURDATE(), a.Batch_Or_Live,
		COALESCE(authCode, ''), COALESCE(tranRef, ''), a.Bank_Account, a.Bank_Account_Name,
		a.Checking_Or_Savings, a.Card_Type, a.Card_Number, a.Expiration_Month, a.Expiration_Year,
		a.Name_On_Card, a.Security_Code, a.Customer_Address, a.Customer_PostalCode, a.Last_Four_Digits,
		a.Check_Number, a.ACH_Direct_Token, a.Merchant_Id, 'N', 'Y', a.ACH_Id,
		COALESCE(tranStatus, 'NONE'), COALESCE(tranMsg, ''), COALESCE(tranRef, ''), a.JobNumber,
		a.Procurement_Code, NOW()
	FROM AR_ACH a WHERE a.ACH_Id = achId;
	SET returnMsg = '';
END//

-- One row of the settlement/funding update log. The caller counts the rows affected, so the
-- insert is the last statement.
CREATE PROCEDURE ACH_Update_Log_Add(IN Trans_Reference VARCHAR(255), IN Trans_Update_Id VARCHAR(50),
	IN Process_Type VARCHAR(10), IN Process_Date DATETIME, IN Existing_Status VARCHAR(50),
	IN New_Status VARCHAR(50), IN Trans_Update_Details LONGTEXT)
BEGIN
	INSERT INTO AR_ACH_Update_Log (Trans_Reference, Trans_Update_Id, Process_Type, Process_Date,
		Existing_Status, New_Status, Trans_Update_Details)
	VALUES (COALESCE(Trans_Reference, ''), COALESCE(Trans_Update_Id, ''), COALESCE(Process_Type, 'S'),
		COALESCE(Process_Date, NOW()), COALESCE(Existing_Status, ''), COALESCE(New_Status, ''),
		Trans_Update_Details);
END//

DELIMITER ;

DELIMITER //

-- ---------------------------------------------------------------------------------------------
-- B. ACH invoices (AR_ACH_Invoice)
-- ---------------------------------------------------------------------------------------------

-- Adds an invoice to a transaction and marks the invoice as having a pending EFT.
CREATE PROCEDURE ACH_Invoice_Add(IN ach_id INT, IN invoice_number INT, IN amount DECIMAL(19,4), OUT ach_invoice_id INT)
BEGIN
	DECLARE v_invoice INT DEFAULT Lookup_Invoice_Id(invoice_number);
	INSERT INTO AR_ACH_Invoice (ACH_Id, Invoice_Id, Amount) VALUES (ach_id, v_invoice, COALESCE(amount, 0));
	SET ach_invoice_id = LAST_INSERT_ID();
	UPDATE AR_Invoice i SET i.Has_Pending_EFT = 'Y' WHERE i.Invoice_Id = v_invoice AND v_invoice > 1;
END//

CREATE PROCEDURE ACH_Invoice_Upd(IN ach_invoice_id INT, IN ach_id INT, IN invoice_number INT,
	IN amount DECIMAL(19,4), IN deposit_check_detail_id INT)
BEGIN
	UPDATE AR_ACH_Invoice ai SET ai.ACH_Id = COALESCE(ach_id, ai.ACH_Id),
		ai.Invoice_Id = IF(invoice_number IS NULL, ai.Invoice_Id, Lookup_Invoice_Id(invoice_number)),
		ai.Amount = COALESCE(amount, ai.Amount),
		ai.Deposit_Check_Detail_Id = COALESCE(NULLIF(deposit_check_detail_id, 0), ai.Deposit_Check_Detail_Id)
	WHERE ai.ACH_Invoice_Id = ach_invoice_id;
END//

CREATE PROCEDURE ACH_Invoice_Del(IN ach_invoice_id INT)
BEGIN
	DELETE ai FROM AR_ACH_Invoice ai WHERE ai.ACH_Invoice_Id = ach_invoice_id;
END//

-- The transaction's invoices in the order payments are applied to them: oldest invoice first.
CREATE PROCEDURE SEFT_Get_ACH_Invoices(IN ach_id INT)
BEGIN
	SELECT ai.ACH_Invoice_Id, i.Invoice_Number, ai.Amount, i.Net_Due, ai.Invoice_Id, ai.Deposit_Check_Detail_Id
	FROM AR_ACH_Invoice ai
	JOIN AR_Invoice i ON i.Invoice_Id = ai.Invoice_Id
	WHERE ai.ACH_Id = ach_id
	ORDER BY i.Invoice_Date, i.Invoice_Number, ai.ACH_Invoice_Id;
END//

-- The invoices of a previously funded transaction with the amounts that its posting applied to
-- them (the ACH invoice amount where it was not applied).
CREATE PROCEDURE SEFT_Get_ACH_Invoices_ZTrans(IN ach_id INT)
BEGIN
	SELECT ai.ACH_Invoice_Id, i.Invoice_Number, COALESCE(d.Amount, ai.Amount) AS Amount, i.Net_Due,
		ai.Invoice_Id, ai.Deposit_Check_Detail_Id
	FROM AR_ACH_Invoice ai
	JOIN AR_Invoice i ON i.Invoice_Id = ai.Invoice_Id
	LEFT JOIN AR_Deposit_Check_Detail d ON d.Deposit_Check_Detail_Id = ai.Deposit_Check_Detail_Id AND ai.Deposit_Check_Detail_Id > 1
	WHERE ai.ACH_Id = ach_id
	ORDER BY i.Invoice_Date, i.Invoice_Number, ai.ACH_Invoice_Id;
END//

-- Ties an ACH invoice to the deposit check detail that paid it. The caller counts the rows
-- affected.
CREATE PROCEDURE SEFT_Update_ACH_Invoice(IN ach_invoice_id INT, IN deposit_check_detail_id INT)
BEGIN
	UPDATE AR_ACH_Invoice ai SET ai.Deposit_Check_Detail_Id = deposit_check_detail_id WHERE ai.ACH_Invoice_Id = ach_invoice_id;
END//

CREATE PROCEDURE SEFT_Get_InvoicesForTransaction(IN achId INT)
BEGIN
	SELECT i.Invoice_Id, i.Invoice_Number, i.Invoice_Date, i.Net_Due, d.Description, i.Amount
	FROM AR_ACH_Invoice ai
	JOIN AR_Invoice i ON i.Invoice_Id = ai.Invoice_Id
	LEFT JOIN AR_Invoice_Description d ON d.Inv_Desc_ID = i.Inv_Desc_Id
	WHERE ai.ACH_Id = achId
	ORDER BY i.Invoice_Date, i.Invoice_Number, ai.ACH_Invoice_Id;
END//

-- ---------------------------------------------------------------------------------------------
-- C. ACH batches (AR_ACH_Batch)
-- ---------------------------------------------------------------------------------------------

-- Read by ordinal: the order of the columns is fixed.
CREATE PROCEDURE ACH_Batch_Get(IN batchcode VARCHAR(255))
BEGIN
	SELECT b.Batch_Code, b.Submit_Date, b.Submitted_By, b.Returned, b.Post_Date, b.Posted_By,
		b.Deposit_Batch_Id, b.Archive_File, b.Type_CAB, b.Closed, COALESCE(br.Branch_Code, 'N/A') AS Branch_Code,
		b.Hold_Date, b.Merchant_Id, b.Funding_Id, b.Funding_Status, b.Funding_Date
	FROM AR_ACH_Batch b
	LEFT JOIN AR_Branch br ON br.Branch_Id = b.Branch_Id
	WHERE b.Batch_Code = batchcode;
END//

CREATE PROCEDURE ACH_Batch_ADD(IN batchcode VARCHAR(255), IN submit_date DATETIME, IN submitted_by VARCHAR(255),
	IN returned VARCHAR(10), IN post_date DATETIME, IN posted_by VARCHAR(255), IN deposit_batch_id INT,
	IN archive_file VARCHAR(255), IN type_cab VARCHAR(10), IN closed VARCHAR(10), IN branch VARCHAR(255),
	IN holdback DATETIME, IN merchantid VARCHAR(255), IN fundingid VARCHAR(255), IN fundingstatus VARCHAR(255),
	IN fundingdate DATETIME)
BEGIN
	INSERT INTO AR_ACH_Batch (Batch_Code, Submit_Date, Submitted_By, Returned, Post_Date, Posted_By,
		Deposit_Batch_Id, Archive_File, Type_CAB, Closed, Branch_Id, Hold_Date, Merchant_Id, Funding_Id,
		Funding_Status, Funding_Date)
	VALUES (batchcode, COALESCE(submit_date, '1899-12-30'), COALESCE(submitted_by, ''), COALESCE(returned, 'N'),
		COALESCE(post_date, '1899-12-30'), COALESCE(posted_by, ''), COALESCE(deposit_batch_id, 1),
		COALESCE(archive_file, ''), COALESCE(type_cab, 'A'), COALESCE(closed, 'N'), Lookup_Branch_Id(branch),
		COALESCE(holdback, '1899-12-30'), COALESCE(merchantid, ''), COALESCE(fundingid, ''),
		COALESCE(fundingstatus, ''), COALESCE(fundingdate, '1899-12-30'));
END//

CREATE PROCEDURE ACH_Batch_Upd(IN batchcode VARCHAR(255), IN submit_date DATETIME, IN submitted_by VARCHAR(255),
	IN returned VARCHAR(10), IN post_date DATETIME, IN posted_by VARCHAR(255), IN deposit_batch_id INT,
	IN archive_file VARCHAR(255), IN type_cab VARCHAR(10), IN closed VARCHAR(10), IN fundingid VARCHAR(255),
	IN fundingstatus VARCHAR(255), IN fundingdate DATETIME)
BEGIN
	UPDATE AR_ACH_Batch b SET b.Submit_Date = COALESCE(submit_date, b.Submit_Date),
		b.Submitted_By = COALESCE(submitted_by, b.Submitted_By), b.Returned = COALESCE(returned, b.Returned),
		b.Post_Date = COALESCE(post_date, b.Post_Date), b.Posted_By = COALESCE(posted_by, b.Posted_By),
		b.Deposit_Batch_Id = COALESCE(deposit_batch_id, b.Deposit_Batch_Id),
		b.Archive_File = COALESCE(archive_file, b.Archive_File), b.Type_CAB = COALESCE(type_cab, b.Type_CAB),
		b.Closed = COALESCE(closed, b.Closed), b.Funding_Id = COALESCE(fundingid, b.Funding_Id),
		b.Funding_Status = COALESCE(fundingstatus, b.Funding_Status),
		b.Funding_Date = COALESCE(fundingdate, b.Funding_Date)
	WHERE b.Batch_Code = batchcode;
END//

-- ---------------------------------------------------------------------------------------------
-- D. Record locks (LockTable)
-- ---------------------------------------------------------------------------------------------

-- Locks (table name, code) for the user. Gives the new lock's id, or 0 and a message naming
-- the holder when the record is already locked.
CREATE PROCEDURE SEFT_LockTable_Acquire(IN tableName VARCHAR(255), IN code VARCHAR(255), IN userCode VARCHAR(255),
	IN lockTime DATETIME, IN form VARCHAR(255), IN description VARCHAR(255), IN tableOrProc VARCHAR(10),
	IN applicationId INT, OUT lockTableId INT, OUT errMsg TEXT)
BEGIN
	DECLARE v_user VARCHAR(50);
	DECLARE v_time DATETIME;
	INSERT IGNORE INTO LockTable (Table_Name, Code, UserCode, Lock_Time, Form, Description, Table_Or_Proc, Application_Id)
	VALUES (tableName, code, COALESCE(userCode, ''), COALESCE(lockTime, NOW()),
		COALESCE(form, ''), COALESCE(description, ''), COALESCE(tableOrProc, 'T'), COALESCE(applicationId, 0));
	IF ROW_COUNT() = 1 THEN
		SET lockTableId = LAST_INSERT_ID();
		SET errMsg = '';
	ELSE
		SELECT l.UserCode, l.Lock_Time INTO v_user, v_time FROM LockTable l
		WHERE l.Table_Name = tableName AND l.Code = code LIMIT 1;
		SET lockTableId = 0;
		SET errMsg = CONCAT(tableName, ' ', code, ' is locked by ', COALESCE(v_user, ''), ' since ',
			COALESCE(DATE_FORMAT(v_time, '%Y-%m-%d %H:%i:%s'), ''), '.');
	END IF;
END//

CREATE PROCEDURE LockTable_Release(IN lockTableId INT)
BEGIN
	DELETE l FROM LockTable l WHERE l.LockTable_Id = lockTableId;
END//

DELIMITER ;

DELIMITER //

-- ---------------------------------------------------------------------------------------------
-- E. Deposits, payment applications, postings and registers
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE Deposit_Batch_ADD(IN description VARCHAR(255), IN date DATETIME, IN tape_total DECIMAL(19,4),
	IN entered_amount DECIMAL(19,4), IN memo VARCHAR(255), IN ready_to_deposit VARCHAR(10), IN check_21 VARCHAR(10),
	IN created_by VARCHAR(255), OUT deposit_batch_id INT)
BEGIN
	INSERT INTO AR_Deposit_Batch (Description, Date, Tape_Total, Entered_Amount, Memo, Ready_To_Deposit, Check_21, Created_By)
	VALUES (COALESCE(description, ''), COALESCE(date, CURDATE()), COALESCE(tape_total, 0),
		COALESCE(entered_amount, tape_total, 0), COALESCE(memo, description, ''), COALESCE(ready_to_deposit, 'N'),
		COALESCE(check_21, 'N'), COALESCE(created_by, ''));
	SET deposit_batch_id = LAST_INSERT_ID();
END//

-- Adds a deposit check (a payment received) to a deposit batch, tied to its EFT transaction.
-- The branch is the given one, else the customer's.
CREATE PROCEDURE Deposit_Check_ADD2(IN deposit_batch_id INT, IN transaction_date DATETIME,
	IN payment_method_code VARCHAR(255), IN type_cveo VARCHAR(10), IN customer_number VARCHAR(255),
	IN vendor_code VARCHAR(255), IN employee_code VARCHAR(255), IN other VARCHAR(255),
	IN check_number VARCHAR(255), IN check_date DATETIME, IN amount DECIMAL(19,4), IN memo VARCHAR(255),
	IN branch_code VARCHAR(255), IN has_image VARCHAR(10), IN ach_Id INT, OUT deposit_check_id INT)
BEGIN
	DECLARE v_customer INT DEFAULT Lookup_Customer_Id(customer_number);
	DECLARE v_branch INT DEFAULT Lookup_Branch_Id(branch_code);
	IF v_branch = 1 THEN
		SELECT c.Branch_Id INTO v_branch FROM AR_Customer c WHERE c.Customer_Id = v_customer;
	END IF;
	INSERT INTO AR_Deposit_Check (Deposit_Batch_Id, Transaction_Date, Payment_Method_Id, Type_CVEO, Customer_Id,
		Vendor_Code, Employee_Code, Other, Check_Number, Check_Date, Amount, Memo, Branch_Id, Has_Image, ACH_Id)
	VALUES (COALESCE(deposit_batch_id, 1), COALESCE(transaction_date, CURDATE()),
		Lookup_Payment_Method_Id(payment_method_code), COALESCE(NULLIF(type_cveo, ''), 'C'), v_customer,
		COALESCE(vendor_code, ''), COALESCE(employee_code, ''), COALESCE(other, ''), COALESCE(check_number, ''),
		COALESCE(check_date, transaction_date, CURDATE()), COALESCE(amount, 0), COALESCE(memo, ''), v_branch,
		COALESCE(has_image, 'N'), COALESCE(ach_Id, 1));
	SET deposit_check_id = LAST_INSERT_ID();
END//

CREATE PROCEDURE Deposit_Check_ADD(IN deposit_batch_id INT, IN transaction_date DATETIME,
	IN payment_method_code VARCHAR(255), IN type_cveo VARCHAR(10), IN customer_number VARCHAR(255),
	IN vendor_code VARCHAR(255), IN employee_code VARCHAR(255), IN other VARCHAR(255),
	IN check_number VARCHAR(255), IN check_date DATETIME, IN amount DECIMAL(19,4), IN memo VARCHAR(255),
	IN branch_code VARCHAR(255), IN has_image VARCHAR(10), OUT deposit_check_id INT)
BEGIN
	CALL Deposit_Check_ADD2(deposit_batch_id, transaction_date, payment_method_code, type_cveo, customer_number,
		vendor_code, employee_code, other, check_number, check_date, amount, memo, branch_code, has_image, 1,
		deposit_check_id);
END//

-- Adds a line of a deposit check. An invoice line (I) pays the invoice: its Payment goes up and
-- its Net_Due down by the amount (a negative amount takes the payment back). invoice_number
-- may be sent as text; '', 0 and 1 mean no invoice.
CREATE PROCEDURE Deposit_Check_Detail_ADD(IN deposit_batch_id INT, IN deposit_check_id INT, IN type_uaim VARCHAR(10),
	IN unapplied_cash_id INT, IN advance_deposit_id INT, IN invoice_number VARCHAR(50),
	IN income_account_code VARCHAR(255), IN amount DECIMAL(19,4), IN category_code VARCHAR(255),
	OUT check_detail_id INT)
BEGIN
	DECLARE v_invoice INT DEFAULT Lookup_Invoice_Id(invoice_number);
	DECLARE v_type CHAR(1) DEFAULT COALESCE(NULLIF(type_uaim, ''),
		CASE WHEN v_invoice > 1 THEN 'I' WHEN COALESCE(unapplied_cash_id, 1) > 1 THEN 'U'
			WHEN COALESCE(advance_deposit_id, 1) > 1 THEN 'A' ELSE 'M' END);
	INSERT INTO AR_Deposit_Check_Detail (Deposit_Batch_Id, Deposit_Check_Id, Type_UAIM, Unapplied_Cash_Id,
		Advance_Deposit_Id, Invoice_Id, Misc_Inc_Account_Id, Amount, Category_Id)
	VALUES (COALESCE(deposit_batch_id, 1), deposit_check_id, v_type, COALESCE(NULLIF(unapplied_cash_id, 0), 1),
		COALESCE(NULLIF(advance_deposit_id, 0), 1), v_invoice, Lookup_Account_Id(income_account_code),
		COALESCE(amount, 0), Lookup_Category_Id(category_code));
	SET check_detail_id = LAST_INSERT_ID();
	IF v_type = 'I' AND v_invoice > 1 THEN
		UPDATE AR_Invoice i SET i.Payment = ROUND(i.Payment + amount, 2), i.Net_Due = ROUND(i.Net_Due - amount, 2),
			i.Payment_Date = CURDATE()
		WHERE i.Invoice_Id = v_invoice;
	END IF;
END//

-- Unapplied cash of the customer from a deposit check.
CREATE PROCEDURE Unapplied_Cash_ADD(IN deposit_check_id INT, IN customer_number VARCHAR(255), IN deposit_date DATETIME,
	IN amount DECIMAL(19,4), IN used_amount DECIMAL(19,4), OUT unapplied_cash_id INT)
BEGIN
	INSERT INTO AR_Unapplied_Cash (Deposit_Check_Id, Customer_Id, Deposit_Date, Amount, Used_Amount, Branch_Id, Used_Date)
	SELECT COALESCE(deposit_check_id, 1), c.Customer_Id, COALESCE(deposit_date, CURDATE()), COALESCE(amount, 0),
		COALESCE(used_amount, 0), c.Branch_Id, IF(COALESCE(used_amount, 0) = 0, NULL, COALESCE(deposit_date, CURDATE()))
	FROM AR_Customer c WHERE c.Customer_Id = Lookup_Customer_Id(customer_number);
	SET unapplied_cash_id = LAST_INSERT_ID();
END//

-- An advance deposit of the customer (for a job) from a deposit check.
CREATE PROCEDURE Advance_Deposit_ADD(IN deposit_check_id INT, IN customer_number VARCHAR(255), IN deposit_date DATETIME,
	IN job_number VARCHAR(255), IN amount DECIMAL(19,4), IN used_amount DECIMAL(19,4), OUT advance_deposit_id INT)
BEGIN
	INSERT INTO AR_Advance_Deposit (Deposit_Check_Id, Customer_Id, Deposit_Date, Job_Number, Amount, Used_Amount, Branch_Id, Used_Date)
	SELECT COALESCE(deposit_check_id, 1), c.Customer_Id, COALESCE(deposit_date, CURDATE()),
		COALESCE(NULLIF(job_number, ''), '0'), COALESCE(amount, 0), COALESCE(used_amount, 0), c.Branch_Id,
		IF(COALESCE(used_amount, 0) = 0, NULL, COALESCE(deposit_date, CURDATE()))
	FROM AR_Customer c WHERE c.Customer_Id = Lookup_Customer_Id(customer_number);
	SET advance_deposit_id = LAST_INSERT_ID();
END//

-- A line applying unapplied cash (to an invoice, advance deposit or account).
CREATE PROCEDURE Unapplied_Cash_Detail_ADD(IN unapplied_cash_id INT, IN date DATETIME, IN type_aim VARCHAR(10),
	IN advance_deposit_id INT, IN invoice_number INT, IN income_account_code VARCHAR(255), IN amount DECIMAL(19,4),
	IN category_code VARCHAR(255), IN reversed VARCHAR(10), IN usercode VARCHAR(255), OUT unapplied_cash_detail_id INT)
BEGIN
	INSERT INTO AR_Unapplied_Cash_Detail (Unapplied_Cash_Id, Date, Type_AIM, Advance_Deposit_Id, Invoice_Id,
		Misc_Inc_Account_Id, Amount, Category_Id, Reversed, UserCode)
	VALUES (unapplied_cash_id, COALESCE(date, CURDATE()), COALESCE(NULLIF(type_aim, ''), 'I'),
		COALESCE(NULLIF(advance_deposit_id, 0), 1), Lookup_Invoice_Id(invoice_number),
		Lookup_Account_Id(income_account_code), COALESCE(amount, 0), Lookup_Category_Id(category_code),
		COALESCE(reversed, 'Y'), COALESCE(usercode, ''));
	SET unapplied_cash_detail_id = LAST_INSERT_ID();
END//

-- A line applying an advance deposit (to an invoice, unapplied cash or account).
CREATE PROCEDURE Advance_Deposit_Detail_ADD(IN advance_deposit_id INT, IN date DATETIME, IN type_uim VARCHAR(10),
	IN unapplied_cash_id INT, IN invoice_number INT, IN income_account_code VARCHAR(255), IN amount DECIMAL(19,4),
	IN category_code VARCHAR(255), IN reversed VARCHAR(10), IN usercode VARCHAR(255), OUT advance_deposit_detail_id INT)
BEGIN
	INSERT INTO AR_Advance_Deposit_Detail (Advance_Deposit_Id, Date, Type_UIM, Unapplied_Cash_Id, Invoice_Id,
		Misc_Inc_Account_Id, Amount, Category_Id, Reversed, UserCode)
	VALUES (advance_deposit_id, COALESCE(date, CURDATE()), COALESCE(NULLIF(type_uim, ''), 'I'),
		COALESCE(NULLIF(unapplied_cash_id, 0), 1), Lookup_Invoice_Id(invoice_number),
		Lookup_Account_Id(income_account_code), COALESCE(amount, 0), Lookup_Category_Id(category_code),
		COALESCE(reversed, 'Y'), COALESCE(usercode, ''));
	SET advance_deposit_detail_id = LAST_INSERT_ID();
END//

-- Writes (or rewrites) the register of a deposit check: the check amount debited to undeposited
-- funds and each line credited to its account (an invoice's AR account, the unapplied cash or
-- advance deposit account, or the line's own account). The register belongs to the posting
-- that Posting_Start opened on this connection. Gives 0 when the check does not exist.
CREATE PROCEDURE Register_For_Deposit_Check_Write(IN deposit_check_id INT, OUT register_number INT)
proc: BEGIN
	DECLARE v_register INT;
	SET register_number = 0;
	IF NOT EXISTS (SELECT 1 FROM AR_Deposit_Check c WHERE c.Deposit_Check_Id = deposit_check_id AND deposit_check_id > 1) THEN
		LEAVE proc;
	END IF;
	SELECT MAX(r.Register_Number) INTO v_register FROM GL_Register r WHERE r.Deposit_Check_Id = deposit_check_id;
	IF v_register IS NULL THEN
		INSERT INTO GL_Register (Posting_Id, Reg_Type, Register_Date, Description, Deposit_Check_Id, Branch_Id, UserCode)
		SELECT COALESCE(@seft_posting_id, 1), COALESCE(@seft_reg_type, 'PYMT'), c.Transaction_Date, c.Memo,
			c.Deposit_Check_Id, c.Branch_Id, COALESCE(@seft_posting_user, '')
		FROM AR_Deposit_Check c WHERE c.Deposit_Check_Id = deposit_check_id;
		SET v_register = LAST_INSERT_ID();
	ELSE
		DELETE d FROM GL_Register_Detail d WHERE d.Register_Number = v_register;
	END IF;
	INSERT INTO GL_Register_Detail (Register_Number, Account_Id, Debit, Memo)
	SELECT v_register, s.Undeposited_Funds_Id, c.Amount, c.Memo
	FROM AR_Deposit_Check c JOIN AR_Setup_GL s ON s.Setup_GL_Id = 1
	WHERE c.Deposit_Check_Id = deposit_check_id;
	INSERT INTO GL_Register_Detail (Register_Number, Account_Id, Credit, Memo)
	SELECT v_register,
		CASE d.Type_UAIM WHEN 'I' THEN IF(i.AR_Account_Id > 1, i.AR_Account_Id, s.AR_Id)
			WHEN 'U' THEN COALESCE(s.Unap_Cash_Id, 1) WHEN 'A' THEN COALESCE(s.Adv_Dep_Id, 1)
			ELSE d.Misc_Inc_Account_Id END,
		d.Amount, CONCAT(d.Type_UAIM, ' ', IF(d.Invoice_Id > 1, CONCAT('Invoice ', i.Invoice_Number), ''))
	FROM AR_Deposit_Check_Detail d
	JOIN AR_Invoice i ON i.Invoice_Id = d.Invoice_Id
	JOIN AR_Setup_GL s ON s.Setup_GL_Id = 1
	WHERE d.Deposit_Check_Id = deposit_check_id;
	SET register_number = v_register;
END//

CREATE PROCEDURE Get_Register_For_Deposit_Check(IN deposit_check_id INT, OUT register_number INT)
BEGIN
	CALL Register_For_Deposit_Check_Write(deposit_check_id, register_number);
END//

-- errorcode 0 when the register's debits equal its credits, otherwise an error code and text.
CREATE PROCEDURE Register_Balance_Check(IN register_number INT, OUT errorcode INT, OUT errordescription VARCHAR(255))
BEGIN
	DECLARE v_debit DECIMAL(18,2);
	DECLARE v_credit DECIMAL(18,2);
	IF NOT EXISTS (SELECT 1 FROM GL_Register r WHERE r.Register_Number = register_number AND register_number > 1) THEN
		SET errorcode = 1;
		SET errordescription = CONCAT('Register ', COALESCE(register_number, 0), ' was not found.');
	ELSE
		SELECT COALESCE(SUM(d.Debit), 0), COALESCE(SUM(d.Credit), 0) INTO v_debit, v_credit
		FROM GL_Register_Detail d WHERE d.Register_Number = register_number;
		IF v_debit <> v_credit THEN
			SET errorcode = 2;
			SET errordescription = CONCAT('Register ', register_number, ' is out of balance: debits ', v_debit, ', credits ', v_credit, '.');
		ELSE
			SET errorcode = 0;
			SET errordescription = '';
		END IF;
	END IF;
END//

-- Writes the deposit check's register and checks that it balances.
CREATE PROCEDURE Deposit_Check_Register_Balance(IN deposit_check_id INT, OUT errorcode INT, OUT errordescription VARCHAR(255))
BEGIN
	DECLARE v_register INT;
	CALL Register_For_Deposit_Check_Write(deposit_check_id, v_register);
	IF v_register = 0 THEN
		SET errorcode = 1;
		SET errordescription = CONCAT('Deposit check ', COALESCE(deposit_check_id, 0), ' was not found.');
	ELSE
		CALL Register_Balance_Check(v_register, errorcode, errordescription);
	END IF;
END//

-- Opens a posting; the registers written on this connection until Posting_End belong to it.
CREATE PROCEDURE Posting_Start(IN description VARCHAR(255), IN usercode VARCHAR(255), IN reference VARCHAR(255),
	IN reg_type VARCHAR(10), OUT posting_id INT)
BEGIN
	INSERT INTO GL_Posting (Description, UserCode, Reference, Reg_Type, Start_Date, Status)
	VALUES (COALESCE(description, ''), COALESCE(usercode, ''), COALESCE(reference, ''), COALESCE(reg_type, ''), NOW(), 'O');
	SET posting_id = LAST_INSERT_ID();
	SET @seft_posting_id = posting_id;
	SET @seft_reg_type = COALESCE(reg_type, '');
	SET @seft_posting_user = COALESCE(usercode, '');
END//

CREATE PROCEDURE Posting_End(IN Posting_Id INT)
BEGIN
	UPDATE GL_Posting p SET p.Status = 'C', p.End_Date = NOW() WHERE p.Posting_Id = Posting_Id AND p.Status = 'O';
	SET @seft_posting_id = NULL;
	SET @seft_reg_type = NULL;
	SET @seft_posting_user = NULL;
END//

CREATE PROCEDURE Posting_Error(IN posting_id INT, IN errorcode VARCHAR(50), IN description VARCHAR(1000))
BEGIN
	UPDATE GL_Posting p SET p.Status = 'E', p.Error_Code = COALESCE(errorcode, ''),
		p.Error_Description = COALESCE(description, ''), p.End_Date = NOW()
	WHERE p.Posting_Id = posting_id;
END//

-- A bank deposit into the bank account whose GL account code is given.
CREATE PROCEDURE Deposit_ADD(IN description VARCHAR(255), IN bank_account_code VARCHAR(255), IN deposit_date DATETIME,
	IN amount DECIMAL(19,4), IN items INT, IN reconciled VARCHAR(10), OUT deposit_id INT)
BEGIN
	INSERT INTO AR_Deposit (Description, Bank_Account_Id, Deposit_Date, Amount, Items, Reconciled)
	VALUES (COALESCE(description, ''), Lookup_Account_Id(bank_account_code), COALESCE(deposit_date, CURDATE()),
		COALESCE(amount, 0), COALESCE(items, 0), COALESCE(reconciled, 'N'));
	SET deposit_id = LAST_INSERT_ID();
END//

CREATE PROCEDURE Deposit_UPD(IN deposit_id INT, IN description VARCHAR(255), IN bank_account_code VARCHAR(255),
	IN deposit_date DATETIME, IN amount DECIMAL(19,4), IN items INT, IN reconciled VARCHAR(10))
BEGIN
	UPDATE AR_Deposit d SET d.Description = COALESCE(description, d.Description),
		d.Bank_Account_Id = IF(bank_account_code IS NULL, d.Bank_Account_Id, Lookup_Account_Id(bank_account_code)),
		d.Deposit_Date = COALESCE(deposit_date, d.Deposit_Date), d.Amount = COALESCE(amount, d.Amount),
		d.Items = COALESCE(items, d.Items), d.Reconciled = COALESCE(reconciled, d.Reconciled)
	WHERE d.Deposit_Id = deposit_id AND deposit_id > 1;
END//

-- Deletes a deposit with its register; its deposit batches become undeposited again.
CREATE PROCEDURE Deposit_DEL(IN deposit_id INT)
BEGIN
	UPDATE AR_Deposit_Batch b SET b.Deposit_Id = 1 WHERE b.Deposit_Id = deposit_id AND deposit_id > 1;
	DELETE d FROM GL_Register_Detail d JOIN GL_Register r ON r.Register_Number = d.Register_Number
	WHERE r.Deposit_Id = deposit_id AND deposit_id > 1;
	DELETE r FROM GL_Register r WHERE r.Deposit_Id = deposit_id AND deposit_id > 1;
	DELETE d FROM AR_Deposit d WHERE d.Deposit_Id = deposit_id AND deposit_id > 1;
END//

CREATE PROCEDURE Deposit_Get(IN deposit_id INT)
BEGIN
	SELECT d.Deposit_Id, d.Description, a.Account_Code AS Bank_Account_Code, d.Deposit_Date, d.Amount, d.Items, d.Reconciled
	FROM AR_Deposit d
	JOIN GL_Account a ON a.Account_Id = d.Bank_Account_Id
	WHERE d.Deposit_Id = deposit_id AND deposit_id > 1;
END//

-- The register of a bank deposit: the amount debited to the deposit's bank account and
-- credited to undeposited funds.
CREATE PROCEDURE Deposit_Register_Add(IN deposit_id INT, IN description VARCHAR(255), IN deposit_date DATETIME,
	IN amount DECIMAL(19,4), IN branch_code VARCHAR(255), IN single_deposit VARCHAR(10))
BEGIN
	DECLARE v_register INT;
	INSERT INTO GL_Register (Posting_Id, Reg_Type, Register_Date, Description, Deposit_Id, Branch_Id, Single_Deposit, UserCode)
	VALUES (COALESCE(@seft_posting_id, 1), 'DEP', COALESCE(deposit_date, CURDATE()), COALESCE(description, ''),
		COALESCE(deposit_id, 1), Lookup_Branch_Id(branch_code), COALESCE(single_deposit, 'Y'), COALESCE(@seft_posting_user, ''));
	SET v_register = LAST_INSERT_ID();
	INSERT INTO GL_Register_Detail (Register_Number, Account_Id, Debit, Credit, Memo)
	SELECT v_register, d.Bank_Account_Id, COALESCE(amount, 0), 0, COALESCE(description, '')
	FROM AR_Deposit d WHERE d.Deposit_Id = deposit_id;
	INSERT INTO GL_Register_Detail (Register_Number, Account_Id, Debit, Credit, Memo)
	SELECT v_register, s.Undeposited_Funds_Id, 0, COALESCE(amount, 0), COALESCE(description, '')
	FROM AR_Setup_GL s WHERE s.Setup_GL_Id = 1;
END//

-- A line applying a credit memo (a refund paid out of it, for instance).
CREATE PROCEDURE Credit_Detail_ADD(IN credit_id INT, IN date DATETIME, IN type_im VARCHAR(10), IN invoice_number INT,
	IN income_account_code VARCHAR(255), IN amount DECIMAL(19,4), IN category_code VARCHAR(255), IN reversed VARCHAR(10),
	IN usercode VARCHAR(255), OUT credit_detail_id INT)
BEGIN
	INSERT INTO AR_Credit_Detail (Credit_Id, Date, Type_IM, Invoice_Id, Misc_Inc_Account_Id, Amount, Category_Id, Reversed, UserCode)
	VALUES (credit_id, COALESCE(date, CURDATE()), COALESCE(NULLIF(type_im, ''), 'M'), Lookup_Invoice_Id(invoice_number),
		Lookup_Account_Id(income_account_code), COALESCE(amount, 0), Lookup_Category_Id(category_code),
		COALESCE(reversed, 'N'), COALESCE(usercode, ''));
	SET credit_detail_id = LAST_INSERT_ID();
END//

-- Ages the customer's open invoices by their aging date (else invoice date) into buckets of
-- 30 days, sets each invoice's Last_Aging_Bucket (1 current .. 5 over 120 days) and stores the
-- totals; the balance is the invoices' net due less the unused unapplied cash, advance deposits
-- and credits. status 0 (the only value the code passes) ages every invoice.
CREATE PROCEDURE Customer_Age(IN customer_number VARCHAR(255), IN status INT)
proc: BEGIN
	DECLARE v_customer INT DEFAULT Lookup_Customer_Id(customer_number);
	IF v_customer = 1 THEN
		LEAVE proc;
	END IF;
	UPDATE AR_Invoice i SET i.Last_Aging_Bucket =
		CASE WHEN DATEDIFF(CURDATE(), IF(i.Aging_Date > '1900-01-01', i.Aging_Date, i.Invoice_Date)) > 120 THEN 5
			WHEN DATEDIFF(CURDATE(), IF(i.Aging_Date > '1900-01-01', i.Aging_Date, i.Invoice_Date)) > 90 THEN 4
			WHEN DATEDIFF(CURDATE(), IF(i.Aging_Date > '1900-01-01', i.Aging_Date, i.Invoice_Date)) > 60 THEN 3
			WHEN DATEDIFF(CURDATE(), IF(i.Aging_Date > '1900-01-01', i.Aging_Date, i.Invoice_Date)) > 30 THEN 2
			ELSE 1 END
	WHERE i.Customer_Id = v_customer AND i.Invoice_Id > 1 AND (COALESCE(status, 0) = 0 OR i.Net_Due <> 0);
	INSERT INTO AR_Customer_Aging (Customer_Id, Current_Due, Over_30, Over_60, Over_90, Over_120, Balance, Aged_Date)
	SELECT v_customer,
		COALESCE(SUM(IF(i.Last_Aging_Bucket <= 1, i.Net_Due, 0)), 0), COALESCE(SUM(IF(i.Last_Aging_Bucket = 2, i.Net_Due, 0)), 0),
		COALESCE(SUM(IF(i.Last_Aging_Bucket = 3, i.Net_Due, 0)), 0), COALESCE(SUM(IF(i.Last_Aging_Bucket = 4, i.Net_Due, 0)), 0),
		COALESCE(SUM(IF(i.Last_Aging_Bucket >= 5, i.Net_Due, 0)), 0),
		COALESCE(SUM(i.Net_Due), 0)
			- (SELECT COALESCE(SUM(u.Amount - u.Used_Amount), 0) FROM AR_Unapplied_Cash u WHERE u.Customer_Id = v_customer AND u.Unapplied_Cash_Id > 1)
			- (SELECT COALESCE(SUM(a.Amount - a.Used_Amount), 0) FROM AR_Advance_Deposit a WHERE a.Customer_Id = v_customer AND a.Advance_Deposit_Id > 1)
			- (SELECT COALESCE(SUM(c.Amount - c.Used_Amount), 0) FROM AR_Credit c WHERE c.Customer_Id = v_customer AND c.Credit_Id > 1),
		NOW()
	FROM AR_Invoice i WHERE i.Customer_Id = v_customer AND i.Invoice_Id > 1
	ON DUPLICATE KEY UPDATE Current_Due = VALUES(Current_Due), Over_30 = VALUES(Over_30), Over_60 = VALUES(Over_60),
		Over_90 = VALUES(Over_90), Over_120 = VALUES(Over_120), Balance = VALUES(Balance), Aged_Date = VALUES(Aged_Date);
END//

-- A collection event (AR_Acct_CEvt) on the customer's account.
CREATE PROCEDURE Collection_Event_ADD(IN customer_number VARCHAR(255), IN collection_status_code VARCHAR(255),
	IN collection_activity_code VARCHAR(255), IN collection_activity_id INT, IN posting_date DATETIME,
	IN usercode VARCHAR(255), IN description VARCHAR(255), IN balance DECIMAL(19,4), IN payment DECIMAL(19,4),
	OUT collection_event_id INT)
BEGIN
	INSERT INTO AR_Acct_CEvt (Customer_Id, Collection_Status_Code, Collection_Activity_Code, Collection_Activity_Id,
		Posting_Date, UserCode, Description, Balance, Payment)
	VALUES (Lookup_Customer_Id(customer_number), COALESCE(collection_status_code, ''), COALESCE(collection_activity_code, ''),
		COALESCE(collection_activity_id, 1), COALESCE(posting_date, NOW()), COALESCE(usercode, ''), COALESCE(description, ''),
		COALESCE(balance, 0), COALESCE(payment, 0));
	SET collection_event_id = LAST_INSERT_ID();
END//

DELIMITER ;

-- Log tables of a company database. SEFT_Log: SEFTLogger (posting and card update messages);
-- SEFT_Service_Log: ServiceLogHelper (the EFT service's jobs). Is_Error is 'Y' or 'N'; Details
-- holds the exception information.

CREATE TABLE SEFT_Log (
	Log_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Log_Date DATETIME NOT NULL,
	Message TEXT NOT NULL,
	Is_Error CHAR(1) NOT NULL DEFAULT 'N',
	Details TEXT NULL
);

CREATE TABLE SEFT_Service_Log (
	Service_Log_Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Log_Date DATETIME NOT NULL,
	Message TEXT NOT NULL,
	Is_Error CHAR(1) NOT NULL DEFAULT 'N',
	Details TEXT NULL
);

-- Stored procedures of the merchant setup (SEFT_Merchant_Setup), called by MerchantHandler. Each
-- read returns whole setup rows, the shape MerchantInfo.MerchantInfoFromDataRow reads. Inactive
-- merchants are left out. Parameters carry the names the callers pass (without '@').

DELIMITER //

-- The setup of a merchant id; a merchant set up for several branches gives its first row.
CREATE PROCEDURE SEFT_Get_MerchantSetup(IN Merchant_Id VARCHAR(50))
BEGIN
	SELECT s.* FROM SEFT_Merchant_Setup s
	WHERE s.Merchant_Id = Merchant_Id AND s.Inactive <> 'Y'
	ORDER BY s.Setup_Id
	LIMIT 1;
END//

-- The merchant of the customer's branch: the row set up for that branch, else the row for every
-- branch (Branch_Code '').
CREATE PROCEDURE SEFT_Get_MerchantSetupForCustomer(IN Customer_Number VARCHAR(50))
BEGIN
	SELECT s.* FROM SEFT_Merchant_Setup s
	INNER JOIN AR_Branch b ON s.Branch_Code IN (b.Branch_Code, '')
	INNER JOIN AR_Customer cu ON cu.Branch_Id = b.Branch_Id
	WHERE cu.Customer_Number = Customer_Number AND s.Inactive <> 'Y'
	ORDER BY s.Branch_Code DESC, s.Setup_Id
	LIMIT 1;
END//

-- Every merchant once: the first row of each merchant id.
CREATE PROCEDURE SEFT_Get_MerchantSetups()
BEGIN
	SELECT s.* FROM SEFT_Merchant_Setup s
	WHERE s.Inactive <> 'Y'
		AND s.Setup_Id = (SELECT MIN(x.Setup_Id) FROM SEFT_Merchant_Setup x WHERE x.Merchant_Id = s.Merchant_Id AND x.Inactive <> 'Y')
	ORDER BY s.Setup_Id;
END//

-- Stamps the card update service's last run on every row of the merchant id.
CREATE PROCEDURE SEFT_Upd_MerchantServiceLastRun(IN Merchant_Id VARCHAR(50), IN Update_Service_Last_Run DATETIME)
BEGIN
	UPDATE SEFT_Merchant_Setup s
	SET s.Update_Service_Last_Run = Update_Service_Last_Run
	WHERE s.Merchant_Id = Merchant_Id;
END//

DELIMITER ;

-- Stored procedures of a company database: invoices and credits, customer cards and banks,
-- customer and lookup reads, GL accounting periods, settings and logs, reconciliation runs and
-- the dispute cache. Loaded after company.sql, whose Lookup_* functions they use.
-- Parameters carry the names the callers pass (without '@'); one a caller leaves out arrives
-- as NULL and takes its default inside. Columns are always written with a table alias, because
-- an unqualified name that equals a parameter's name means the parameter. A RETURN value that
-- a caller reads is the OUT parameter RETURN_VALUE.

DELIMITER //

-- ---------------------------------------------------------------------------------------------
-- F. Invoices and credits
-- ---------------------------------------------------------------------------------------------

-- Hands out the next invoice number, above every invoice's and above 1 (an invoice number of 1
-- means "none"). The counter row stays locked until the caller's transaction ends, so a
-- rollback gives the number back.
CREATE PROCEDURE Invoice_Next(OUT invoice INT)
BEGIN
	UPDATE AR_Invoice_Counter c
	SET c.Last_Invoice_Number = GREATEST(c.Last_Invoice_Number, (SELECT COALESCE(MAX(i.Invoice_Number), 0) FROM AR_Invoice i), 1) + 1
	WHERE c.Counter_Id = 1;
	SELECT c.Last_Invoice_Number INTO invoice FROM AR_Invoice_Counter c WHERE c.Counter_Id = 1;
END//

-- complete is 'Y'/'N' or a bit (1/0).
CREATE PROCEDURE Invoice_Add(IN type_JSCO VARCHAR(10), IN invoice_number INT, IN customer_number VARCHAR(255),
	IN customer_bill_id INT, IN customer_site_id INT, IN invoice_date DATETIME, IN posting_date DATETIME,
	IN aging_date DATETIME, IN issue_date DATETIME, IN category_code VARCHAR(255), IN ar_acct_code VARCHAR(255),
	IN amount DECIMAL(19,4), IN credit DECIMAL(19,4), IN payment DECIMAL(19,4), IN net_due DECIMAL(19,4),
	IN tax_amount DECIMAL(19,4), IN term_code VARCHAR(255), IN adv_dep DECIMAL(19,4), IN po_number VARCHAR(255),
	IN salesperson VARCHAR(255), IN department VARCHAR(255), IN job_code VARCHAR(255), IN inv_desc_code VARCHAR(255),
	IN svc_start_date DATETIME, IN svc_end_date DATETIME, IN payment_date DATETIME, IN memo VARCHAR(1000),
	IN last_aging_bucket INT, IN isfinancecharge VARCHAR(10), IN istaxable VARCHAR(10),
	IN alt_taxgroup_code VARCHAR(255), IN in_print_queue VARCHAR(10), IN in_email_queue VARCHAR(10),
	IN warehouse_code VARCHAR(255), IN service_ticket INT, IN gst_tax_amount DECIMAL(19,4),
	IN sub_customer_site_id INT, IN alarm_account VARCHAR(255), IN contact VARCHAR(255), IN printed_date DATETIME,
	IN complete VARCHAR(10), IN branch_code VARCHAR(255), IN tax_exempt_number VARCHAR(255),
	IN gsttax_exempt_number VARCHAR(255), IN late_fee_amt DECIMAL(19,4), IN usercode VARCHAR(255),
	OUT invoice_id INT)
BEGIN
	INSERT INTO AR_Invoice (Type_JSCO, Invoice_Number, Customer_Id, Customer_Bill_Id, Customer_Site_Id,
		Sub_Customer_Site_Id, Invoice_Date, Posting_Date, Aging_Date, Issue_Date, Category_Id, AR_Account_Id,
		Amount, Credit, Payment, Net_Due, Tax_Amount, GST_Tax_Amount, Adv_Dep, Late_Fee_Amt, Term_Id, Inv_Desc_Id,
		Branch_Id, PO_Number, Salesperson_Code, Department_Code, Job_Code, Alt_TaxGroup_Code, Warehouse_Code,
		Svc_Start_Date, Svc_End_Date, Payment_Date, Printed_Date, Memo, Last_Aging_Bucket, IsFinanceCharge,
		IsTaxable, In_Print_Queue, In_Email_Queue, Complete, Service_Ticket, Alarm_Account, Contact,
		Tax_Exempt_Number, GST_Tax_Exempt_Number, UserCode, Modify_Date)
	VALUES (COALESCE(type_JSCO, 'O'), COALESCE(invoice_number, 0), Lookup_Customer_Id(customer_number),
		COALESCE(NULLIF(customer_bill_id, 0), 1), COALESCE(NULLIF(customer_site_id, 0), 1),
		COALESCE(NULLIF(sub_customer_site_id, 0), 1), COALESCE(invoice_date, CURDATE()),
		COALESCE(posting_date, CURDATE()), COALESCE(aging_date, '1899-12-30'), COALESCE(issue_date, '1899-12-30'),
		Lookup_Category_Id(category_code), Lookup_Account_Id(ar_acct_code), COALESCE(amount, 0),
		COALESCE(credit, 0), COALESCE(payment, 0), COALESCE(net_due, 0), COALESCE(tax_amount, 0),
		COALESCE(gst_tax_amount, 0), COALESCE(adv_dep, 0), COALESCE(late_fee_amt, 0),
		COALESCE((SELECT t.Term_Id FROM AR_Term t WHERE t.Term_Code = term_code LIMIT 1), 1),
		COALESCE((SELECT d.Inv_Desc_ID FROM AR_Invoice_Description d WHERE d.Inv_Desc_Code = inv_desc_code LIMIT 1), 1),
		Lookup_Branch_Id(branch_code), COALESCE(po_number, ''), COALESCE(salesperson, ''), COALESCE(department, ''),
		COALESCE(job_code, ''), COALESCE(alt_taxgroup_code, ''), COALESCE(warehouse_code, ''),
		COALESCE(svc_start_date, '1899-12-30'), COALESCE(svc_end_date, '1899-12-30'),
		COALESCE(payment_date, '1899-12-30'), COALESCE(printed_date, '1899-12-30'), COALESCE(memo, ''),
		COALESCE(last_aging_bucket, 1), COALESCE(isfinancecharge, 'N'), COALESCE(istaxable, 'N'),
		COALESCE(in_print_queue, 'N'), COALESCE(in_email_queue, 'N'),
		IF(complete IS NULL OR complete IN ('Y', '1', 'true'), 'Y', 'N'), COALESCE(service_ticket, 0),
		COALESCE(alarm_account, ''), COALESCE(contact, ''), COALESCE(tax_exempt_number, ''),
		COALESCE(gsttax_exempt_number, ''), COALESCE(usercode, ''), NOW());
	SET invoice_id = LAST_INSERT_ID();
END//

-- A line of the invoice with that number (its latest invoice when the number repeats).
CREATE PROCEDURE Invoice_Item_Add(IN invoice_number INT, IN customer_site_id INT, IN item_code VARCHAR(255),
	IN part_code VARCHAR(255), IN description VARCHAR(1000), IN quantity DOUBLE, IN uom_code VARCHAR(10),
	IN rate DECIMAL(19,4), IN amount DECIMAL(19,4), IN po_number VARCHAR(255), IN svc_start DATETIME,
	IN svc_end DATETIME, IN job_install_id INT, IN job_equipment_id INT, IN job_recurring_id INT,
	IN warehouse_code VARCHAR(255), IN master_item_code VARCHAR(255), IN customer_system_id INT,
	IN monthly_royalty DECIMAL(19,4), IN royalty_amount DECIMAL(19,4), IN salesperson_code VARCHAR(255),
	IN vendor_code VARCHAR(255), IN royalty_start_date DATETIME, IN royalty_end_date DATETIME,
	IN royalty_debit_acct VARCHAR(255), IN royalty_credit_acct VARCHAR(255), IN deferred_royalty VARCHAR(10),
	IN post_to_gl VARCHAR(10), IN memo VARCHAR(1000), IN custom_text1 VARCHAR(255), IN custom_text2 VARCHAR(255),
	IN invoice_complete VARCHAR(10), IN bill_cycle VARCHAR(10), IN cycle_amount DECIMAL(19,4),
	IN service_ticket_id INT, IN tax_exempt VARCHAR(10), OUT invoice_item_id INT)
BEGIN
	INSERT INTO AR_Invoice_Item (Invoice_Id, Customer_Site_Id, Item_Id, Part_Code, Description, Quantity, UOM_Code,
		Rate, Amount, PO_Number, Svc_Start, Svc_End, Job_Install_Id, Job_Equipment_Id, Job_Recurring_Id,
		Warehouse_Code, Master_Item_Code, Customer_System_Id, Monthly_Royalty, Royalty_Amount, Salesperson_Code,
		Vendor_Code, Royalty_Start_Date, Royalty_End_Date, Royalty_Debit_Acct, Royalty_Credit_Acct,
		Deferred_Royalty, Post_To_GL, Memo, Custom_Text1, Custom_Text2, Invoice_Complete, Bill_Cycle,
		Cycle_Amount, Service_Ticket_Id, Tax_Exempt)
	VALUES (Lookup_Invoice_Id(invoice_number), COALESCE(NULLIF(customer_site_id, 0), 1),
		COALESCE((SELECT it.Item_Id FROM AR_Item it WHERE it.Item_Code = item_code LIMIT 1), 1),
		COALESCE(part_code, ''), COALESCE(description, ''), COALESCE(quantity, 1), COALESCE(uom_code, 'EA'),
		COALESCE(rate, 0), COALESCE(amount, 0), COALESCE(po_number, ''), COALESCE(svc_start, '1899-12-30'),
		COALESCE(svc_end, '1899-12-30'), COALESCE(job_install_id, 1), COALESCE(job_equipment_id, 1),
		COALESCE(job_recurring_id, 1), COALESCE(warehouse_code, ''), COALESCE(master_item_code, ''),
		COALESCE(customer_system_id, 1), COALESCE(monthly_royalty, 0), COALESCE(royalty_amount, 0),
		COALESCE(salesperson_code, ''), COALESCE(vendor_code, ''), COALESCE(royalty_start_date, '1899-12-30'),
		COALESCE(royalty_end_date, '1899-12-30'), COALESCE(royalty_debit_acct, ''),
		COALESCE(royalty_credit_acct, ''), COALESCE(deferred_royalty, 'N'), COALESCE(post_to_gl, 'Y'),
		COALESCE(memo, ''), COALESCE(custom_text1, ''), COALESCE(custom_text2, ''),
		COALESCE(invoice_complete, 'Y'), COALESCE(bill_cycle, 'M'), COALESCE(cycle_amount, 0),
		COALESCE(service_ticket_id, 1), COALESCE(tax_exempt, 'N'));
	SET invoice_item_id = LAST_INSERT_ID();
END//

-- The customer's open invoices (net due not zero), oldest first.
CREATE PROCEDURE SEFT_Get_Customer_Invoices(IN CustNumber VARCHAR(255))
BEGIN
	SELECT i.Invoice_Id, i.Invoice_Number, i.Invoice_Date, i.Net_Due, i.Amount, i.Tax_Amount,
		COALESCE(d.Inv_Desc_Code, '') AS Inv_Desc_Code, i.Has_Pending_EFT, i.Type_JSCO
	FROM AR_Invoice i
	JOIN AR_Customer cu ON cu.Customer_Id = i.Customer_Id
	LEFT JOIN AR_Invoice_Description d ON d.Inv_Desc_ID = i.Inv_Desc_Id
	WHERE cu.Customer_Number = CustNumber AND i.Invoice_Id > 1 AND i.Net_Due <> 0
	ORDER BY i.Invoice_Date, i.Invoice_Number;
END//

-- The customer's credit memos (CreditMemo.ReadCreditMemos reads Credit_Number).
CREATE PROCEDURE SEFT_Get_Customer_Credits(IN customerNumber VARCHAR(255))
BEGIN
	SELECT cr.Credit_Id, cr.Credit_Number, cr.Credit_Date, cr.Description, cr.Amount, cr.Used_Amount
	FROM AR_Credit cr
	JOIN AR_Customer cu ON cu.Customer_Id = cr.Customer_Id
	WHERE cu.Customer_Number = customerNumber AND cr.Credit_Id > 1
	ORDER BY cr.Credit_Number;
END//

-- ---------------------------------------------------------------------------------------------
-- G. Customer payment methods and banks
-- ---------------------------------------------------------------------------------------------

-- Read by ordinal: the order of the columns is fixed.
CREATE PROCEDURE Customer_CCs_Get(IN Customer_Number VARCHAR(255))
BEGIN
	SELECT cc.Customer_CC_Id, cu.Customer_Number, cc.Card_Type, cc.Card_Number, cc.Expiration_Month,
		cc.Expiration_Year, cc.Account_Name, COALESCE(pm.Payment_Method_Code, '') AS Payment_Method_Code,
		cc.Customer_Address, cc.Customer_PostalCode, cc.Security_Code, cc.UsedForAutoProcess, cc.Auto_Process_Day,
		cc.Last_Four_Digits, cc.ACH_Direct_Token, COALESCE(cc.UsedForNonRecurAuto, 'N') AS UsedForNonRecurAuto,
		COALESCE(cc.MaxNonRecurAmount, 0) AS MaxNonRecurAmount, cc.Days_Past_Invoice_To_Hold, cc.Customer_Bill_Id,
		COALESCE(cc.Procurement_Code, '') AS Procurement_Code, COALESCE(cc.Bit_Options, 0) AS Bit_Options
	FROM AR_Customer_CC cc
	JOIN AR_Customer cu ON cu.Customer_Id = cc.Customer_Id
	LEFT JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = cc.Payment_Method_Id
	WHERE cu.Customer_Number = Customer_Number
	ORDER BY cc.Customer_CC_Id;
END//

-- Read by ordinal: as Customer_CCs_Get without the id.
CREATE PROCEDURE Customer_CC_Refresh(IN Customer_CC_Id INT)
BEGIN
	SELECT cu.Customer_Number, cc.Card_Type, cc.Card_Number, cc.Expiration_Month, cc.Expiration_Year,
		cc.Account_Name, COALESCE(pm.Payment_Method_Code, '') AS Payment_Method_Code, cc.Customer_Address,
		cc.Customer_PostalCode, cc.Security_Code, cc.UsedForAutoProcess, cc.Auto_Process_Day, cc.Last_Four_Digits,
		cc.ACH_Direct_Token, COALESCE(cc.UsedForNonRecurAuto, 'N') AS UsedForNonRecurAuto,
		COALESCE(cc.MaxNonRecurAmount, 0) AS MaxNonRecurAmount, cc.Days_Past_Invoice_To_Hold, cc.Customer_Bill_Id,
		COALESCE(cc.Procurement_Code, '') AS Procurement_Code, COALESCE(cc.Bit_Options, 0) AS Bit_Options
	FROM AR_Customer_CC cc
	JOIN AR_Customer cu ON cu.Customer_Id = cc.Customer_Id
	LEFT JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = cc.Payment_Method_Id
	WHERE cc.Customer_CC_Id = Customer_CC_Id;
END//

CREATE PROCEDURE Customer_CC_Add(IN Customer_Number VARCHAR(255), IN card_type VARCHAR(255),
	IN card_number VARCHAR(255), IN expiration_month VARCHAR(10), IN expiration_year VARCHAR(10),
	IN account_name VARCHAR(255), IN payment_method VARCHAR(255), IN customer_address VARCHAR(255),
	IN customer_postalcode VARCHAR(255), IN security_code VARCHAR(255), IN auto_process VARCHAR(10), IN auto_day INT,
	IN last_four VARCHAR(10), IN ach_direct_token VARCHAR(255), IN UsedForNonRecurAuto VARCHAR(10),
	IN MaxNonRecurAmount DOUBLE, IN days_past_invoice_to_hold INT, IN customer_bill_id INT,
	IN procurement_code VARCHAR(255), IN bit_options INT, OUT customer_cc_id INT)
BEGIN
	INSERT INTO AR_Customer_CC (Customer_Id, Card_Type, Card_Number, Expiration_Month, Expiration_Year, Account_Name,
		Payment_Method_Id, Customer_Address, Customer_PostalCode, Security_Code, UsedForAutoProcess,
		Auto_Process_Day, Last_Four_Digits, ACH_Direct_Token, UsedForNonRecurAuto, MaxNonRecurAmount,
		Days_Past_Invoice_To_Hold, Customer_Bill_Id, Procurement_Code, Bit_Options)
	VALUES (Lookup_Customer_Id(Customer_Number), COALESCE(card_type, ''), COALESCE(card_number, ''),
		COALESCE(expiration_month, ''), COALESCE(expiration_year, ''), COALESCE(account_name, ''),
		Lookup_Payment_Method_Id(payment_method), COALESCE(customer_address, ''), COALESCE(customer_postalcode, ''),
		COALESCE(security_code, ''), COALESCE(auto_process, 'N'), COALESCE(auto_day, 0), COALESCE(last_four, ''),
		COALESCE(ach_direct_token, ''), COALESCE(UsedForNonRecurAuto, 'N'), MaxNonRecurAmount,
		COALESCE(days_past_invoice_to_hold, 0), COALESCE(NULLIF(customer_bill_id, 0), 1),
		COALESCE(procurement_code, ''), COALESCE(bit_options, 0));
	SET customer_cc_id = LAST_INSERT_ID();
END//

CREATE PROCEDURE Customer_CC_Upd(IN customer_cc_id INT, IN Customer_Number VARCHAR(255), IN card_type VARCHAR(255),
	IN card_number VARCHAR(255), IN expiration_month VARCHAR(10), IN expiration_year VARCHAR(10),
	IN account_name VARCHAR(255), IN payment_method VARCHAR(255), IN customer_address VARCHAR(255),
	IN customer_postalcode VARCHAR(255), IN security_code VARCHAR(255), IN auto_process VARCHAR(10), IN auto_day INT,
	IN last_four VARCHAR(10), IN ach_direct_token VARCHAR(255), IN UsedForNonRecurAuto VARCHAR(10),
	IN MaxNonRecurAmount DOUBLE, IN days_past_invoice_to_hold INT, IN customer_bill_id INT,
	IN procurement_code VARCHAR(255), IN bit_options INT)
BEGIN
	UPDATE AR_Customer_CC cc SET
		cc.Customer_Id = IF(Customer_Number IS NULL, cc.Customer_Id, Lookup_Customer_Id(Customer_Number)),
		cc.Card_Type = COALESCE(card_type, ''), cc.Card_Number = COALESCE(card_number, ''),
		cc.Expiration_Month = COALESCE(expiration_month, ''), cc.Expiration_Year = COALESCE(expiration_year, ''),
		cc.Account_Name = COALESCE(account_name, ''), cc.Payment_Method_Id = Lookup_Payment_Method_Id(payment_method),
		cc.Customer_Address = COALESCE(customer_address, ''), cc.Customer_PostalCode = COALESCE(customer_postalcode, ''),
		cc.Security_Code = COALESCE(security_code, ''), cc.UsedForAutoProcess = COALESCE(auto_process, 'N'),
		cc.Auto_Process_Day = COALESCE(auto_day, 0), cc.Last_Four_Digits = COALESCE(last_four, ''),
		cc.ACH_Direct_Token = COALESCE(ach_direct_token, ''), cc.UsedForNonRecurAuto = COALESCE(UsedForNonRecurAuto, 'N'),
		cc.MaxNonRecurAmount = MaxNonRecurAmount, cc.Days_Past_Invoice_To_Hold = COALESCE(days_past_invoice_to_hold, 0),
		cc.Customer_Bill_Id = COALESCE(NULLIF(customer_bill_id, 0), 1), cc.Procurement_Code = COALESCE(procurement_code, ''),
		cc.Bit_Options = COALESCE(bit_options, 0)
	WHERE cc.Customer_CC_Id = customer_cc_id;
END//

CREATE PROCEDURE Customer_CC_Del(IN customer_cc_id INT)
BEGIN
	DELETE cc FROM AR_Customer_CC cc WHERE cc.Customer_CC_Id = customer_cc_id;
END//

-- Read by ordinal: the order of the columns is fixed.
CREATE PROCEDURE Customer_Banks_Get(IN Customer_Number VARCHAR(255))
BEGIN
	SELECT cb.Customer_Bank_Id, cu.Customer_Number, COALESCE(b.Code, '') AS Bank_Code, cb.Account_Number,
		cb.Prenote_Required, cb.Prenote_Done, cb.Checking_Or_Savings,
		COALESCE(pm.Payment_Method_Code, '') AS Payment_Method_Code, cb.Bank_Account_Name, cb.UsedForAutoProcess,
		cb.Auto_Process_Day, cb.Last_Four_Digits, cb.Scanned, cb.ACH_Direct_Token,
		COALESCE(cb.UsedForNonRecurAuto, 'N') AS UsedForNonRecurAuto,
		COALESCE(cb.MaxNonRecurAmount, 0) AS MaxNonRecurAmount, cb.Days_Past_Invoice_To_Hold, cb.Customer_Bill_Id
	FROM AR_Customer_Bank cb
	JOIN AR_Customer cu ON cu.Customer_Id = cb.Customer_Id
	LEFT JOIN AR_Bank b ON b.Bank_Id = cb.Bank_Id
	LEFT JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = cb.Payment_Method_Id
	WHERE cu.Customer_Number = Customer_Number
	ORDER BY cb.Customer_Bank_Id;
END//

-- Read by ordinal: the order of the columns is fixed. Commercial comes from the account's
-- billing address, or else from the customer's primary one.
CREATE PROCEDURE Customer_Bank_Refresh(IN Customer_Bank_Id INT)
BEGIN
	SELECT cu.Customer_Number, COALESCE(b.Code, '') AS Bank_Code, COALESCE(b.Routing_Number, '') AS Routing_Number,
		cb.Account_Number, cb.Prenote_Required, cb.Prenote_Done, cb.Checking_Or_Savings,
		COALESCE(pm.Payment_Method_Code, '') AS Payment_Method_Code, cb.Bank_Account_Name, cb.UsedForAutoProcess,
		cb.Auto_Process_Day, cb.Last_Four_Digits, cb.Scanned, cb.ACH_Direct_Token,
		COALESCE(cb.UsedForNonRecurAuto, 'N') AS UsedForNonRecurAuto,
		COALESCE(cb.MaxNonRecurAmount, 0) AS MaxNonRecurAmount, cb.Days_Past_Invoice_To_Hold, cb.Customer_Bill_Id,
		COALESCE((SELECT bl.Commercial FROM AR_Customer_Bill bl
			WHERE bl.Customer_Id = cb.Customer_Id AND (bl.Customer_Bill_Id = cb.Customer_Bill_Id OR bl.Is_Primary = 'Y')
			ORDER BY bl.Customer_Bill_Id = cb.Customer_Bill_Id DESC, bl.Customer_Bill_Id LIMIT 1), 'N') AS Commercial
	FROM AR_Customer_Bank cb
	JOIN AR_Customer cu ON cu.Customer_Id = cb.Customer_Id
	LEFT JOIN AR_Bank b ON b.Bank_Id = cb.Bank_Id
	LEFT JOIN AR_Payment_Method pm ON pm.Payment_Method_Id = cb.Payment_Method_Id
	WHERE cb.Customer_Bank_Id = Customer_Bank_Id;
END//

CREATE PROCEDURE Customer_Bank_Add(IN Customer_Number VARCHAR(255), IN Bank_Code VARCHAR(255),
	IN account_number VARCHAR(255), IN prenote_required VARCHAR(10), IN prenote_done VARCHAR(10),
	IN checking_or_savings VARCHAR(10), IN payment_method VARCHAR(255), IN bank_account_name VARCHAR(255),
	IN auto_process VARCHAR(10), IN auto_day INT, IN last_four VARCHAR(10), IN scanned VARCHAR(10),
	IN ach_direct_token VARCHAR(255), IN UsedForNonRecurAuto VARCHAR(10), IN MaxNonRecurAmount DOUBLE,
	IN days_past_invoice_to_hold INT, IN customer_bill_id INT, OUT customer_bank_id INT)
BEGIN
	INSERT INTO AR_Customer_Bank (Customer_Id, Bank_Id, Account_Number, Prenote_Required, Prenote_Done,
		Checking_Or_Savings, Payment_Method_Id, Bank_Account_Name, UsedForAutoProcess, Auto_Process_Day,
		Last_Four_Digits, Scanned, ACH_Direct_Token, UsedForNonRecurAuto, MaxNonRecurAmount,
		Days_Past_Invoice_To_Hold, Customer_Bill_Id)
	VALUES (Lookup_Customer_Id(Customer_Number), Lookup_Bank_Id(Bank_Code), COALESCE(account_number, ''),
		COALESCE(prenote_required, 'N'), COALESCE(prenote_done, 'N'), COALESCE(checking_or_savings, 'C'),
		Lookup_Payment_Method_Id(payment_method), COALESCE(bank_account_name, ''), COALESCE(auto_process, 'N'),
		COALESCE(auto_day, 0), COALESCE(last_four, ''), COALESCE(scanned, 'N'), COALESCE(ach_direct_token, ''),
		COALESCE(UsedForNonRecurAuto, 'N'), MaxNonRecurAmount, COALESCE(days_past_invoice_to_hold, 0),
		COALESCE(NULLIF(customer_bill_id, 0), 1));
	SET customer_bank_id = LAST_INSERT_ID();
END//

-- The caller sends no scanned flag; an absent one keeps the stored value.
CREATE PROCEDURE Customer_Bank_Upd(IN customer_bank_id INT, IN Customer_Number VARCHAR(255), IN Bank_Code VARCHAR(255),
	IN account_number VARCHAR(255), IN prenote_required VARCHAR(10), IN prenote_done VARCHAR(10),
	IN checking_or_savings VARCHAR(10), IN payment_method VARCHAR(255), IN bank_account_name VARCHAR(255),
	IN auto_process VARCHAR(10), IN auto_day INT, IN last_four VARCHAR(10), IN scanned VARCHAR(10),
	IN ach_direct_token VARCHAR(255), IN UsedForNonRecurAuto VARCHAR(10), IN MaxNonRecurAmount DOUBLE,
	IN days_past_invoice_to_hold INT, IN customer_bill_id INT)
BEGIN
	UPDATE AR_Customer_Bank cb SET
		cb.Customer_Id = IF(Customer_Number IS NULL, cb.Customer_Id, Lookup_Customer_Id(Customer_Number)),
		cb.Bank_Id = Lookup_Bank_Id(Bank_Code), cb.Account_Number = COALESCE(account_number, ''),
		cb.Prenote_Required = COALESCE(prenote_required, 'N'), cb.Prenote_Done = COALESCE(prenote_done, 'N'),
		cb.Checking_Or_Savings = COALESCE(checking_or_savings, 'C'),
		cb.Payment_Method_Id = Lookup_Payment_Method_Id(payment_method),
		cb.Bank_Account_Name = COALESCE(bank_account_name, ''), cb.UsedForAutoProcess = COALESCE(auto_process, 'N'),
		cb.Auto_Process_Day = COALESCE(auto_day, 0), cb.Last_Four_Digits = COALESCE(last_four, ''),
		cb.Scanned = COALESCE(scanned, cb.Scanned), cb.ACH_Direct_Token = COALESCE(ach_direct_token, ''),
		cb.UsedForNonRecurAuto = COALESCE(UsedForNonRecurAuto, 'N'), cb.MaxNonRecurAmount = MaxNonRecurAmount,
		cb.Days_Past_Invoice_To_Hold = COALESCE(days_past_invoice_to_hold, 0),
		cb.Customer_Bill_Id = COALESCE(NULLIF(customer_bill_id, 0), 1)
	WHERE cb.Customer_Bank_Id = customer_bank_id;
END//

CREATE PROCEDURE Customer_Bank_Del(IN customer_bank_id INT)
BEGIN
	DELETE cb FROM AR_Customer_Bank cb WHERE cb.Customer_Bank_Id = customer_bank_id;
END//

-- account_code names the bank's GL account.
CREATE PROCEDURE Bank_Add(IN bank_code VARCHAR(255), IN description VARCHAR(255), IN routing_number VARCHAR(255),
	IN account_code VARCHAR(255), IN next_check INT, IN customerbank VARCHAR(10), IN check_form VARCHAR(255),
	IN base_currency VARCHAR(255), OUT Bank_Id INT)
BEGIN
	INSERT INTO AR_Bank (Code, Description, Routing_Number, Account_Id, Next_Check, Customer_Bank, Check_Form,
		Base_Currency)
	VALUES (bank_code, COALESCE(description, ''), COALESCE(routing_number, ''), Lookup_Account_Id(account_code),
		COALESCE(next_check, 0), COALESCE(customerbank, 'N'), COALESCE(check_form, ''), COALESCE(base_currency, ''));
	SET Bank_Id = LAST_INSERT_ID();
END//

CREATE PROCEDURE Bank_Get()
BEGIN
	SELECT b.Bank_Id, b.Code, b.Description, b.Routing_Number, b.Customer_Bank
	FROM AR_Bank b
	ORDER BY b.Code;
END//

CREATE PROCEDURE Customer_Token_SET(IN Customer_Number VARCHAR(255), IN Provider_Scope VARCHAR(255),
	IN Customer_Token VARCHAR(255))
BEGIN
	DECLARE v_customer INT DEFAULT Lookup_Customer_Id(Customer_Number);
	IF EXISTS (SELECT 1 FROM AR_ACH_Customer c WHERE c.Customer_Id = v_customer AND c.Provider_Scope = Provider_Scope) THEN
		UPDATE AR_ACH_Customer c SET c.Customer_Token = Customer_Token
		WHERE c.Customer_Id = v_customer AND c.Provider_Scope = Provider_Scope;
	ELSE
		INSERT INTO AR_ACH_Customer (Customer_Id, Provider_Scope, Customer_Token)
		VALUES (v_customer, Provider_Scope, Customer_Token);
	END IF;
END//

-- ---------------------------------------------------------------------------------------------
-- H. Customer and lookup reads
-- ---------------------------------------------------------------------------------------------

-- The customer with the primary billing address.
CREATE PROCEDURE SEFT_Get_CustomerInfo(IN CustNumber VARCHAR(255))
BEGIN
	SELECT COALESCE(NULLIF(bl.Business_Name, ''), cu.Customer_Name) AS Business_Name, bl.Address_1, bl.Address_2,
		bl.GE1_Description, bl.GE2_Short, bl.GE3_Description, bl.Country_Id, bl.Phone_1, cu.Print_Cycle_Invoices,
		COALESCE(bl.Commercial, 'N') AS Commercial
	FROM AR_Customer cu
	LEFT JOIN AR_Customer_Bill bl ON bl.Customer_Bill_Id = (SELECT b2.Customer_Bill_Id FROM AR_Customer_Bill b2
		WHERE b2.Customer_Id = cu.Customer_Id ORDER BY b2.Is_Primary = 'Y' DESC, b2.Customer_Bill_Id LIMIT 1)
	WHERE cu.Customer_Number = CustNumber;
END//

-- The customer's active billing addresses, the primary one first.
CREATE PROCEDURE SEFT_CustBillingAddr(IN CustNum VARCHAR(255))
BEGIN
	SELECT bl.Customer_Bill_Id, bl.Business_Name, bl.Address_1, bl.Address_2, bl.GE1_Description, bl.GE2_Short,
		bl.GE3_Description
	FROM AR_Customer_Bill bl
	JOIN AR_Customer cu ON cu.Customer_Id = bl.Customer_Id
	WHERE cu.Customer_Number = CustNum AND bl.Inactive <> 'Y'
	ORDER BY bl.Is_Primary = 'Y' DESC, bl.Customer_Bill_Id;
END//

CREATE PROCEDURE SEFT_Customer_UpdatePrintCycleInvoice(IN CustNumber VARCHAR(255), IN Print_Cycle_Invoices VARCHAR(10))
BEGIN
	UPDATE AR_Customer cu SET cu.Print_Cycle_Invoices = COALESCE(Print_Cycle_Invoices, 'N')
	WHERE cu.Customer_Number = CustNumber;
END//

CREATE PROCEDURE SEFT_Branch_List(IN IncludeInactive VARCHAR(10))
BEGIN
	SELECT b.Branch_Id AS BranchId, b.Branch_Code AS BranchCode, b.Description AS BranchDescription
	FROM AR_Branch b
	WHERE b.Inactive <> 'Y' OR COALESCE(IncludeInactive, 'N') = 'Y'
	ORDER BY b.Branch_Code;
END//

-- The branches a merchant serves: its setup rows' branches, every branch for a row with no
-- branch code.
CREATE PROCEDURE SEFT_GetBranchInfoByMerchantID(IN merchantID VARCHAR(255))
BEGIN
	SELECT b.Branch_Id AS BranchId, b.Branch_Code AS BranchCode, b.Description AS BranchDescription
	FROM AR_Branch b
	WHERE EXISTS (SELECT 1 FROM SEFT_Merchant_Setup m
		WHERE m.Merchant_Id = merchantID AND m.Inactive <> 'Y' AND (m.Branch_Code = b.Branch_Code OR m.Branch_Code = ''))
	ORDER BY b.Branch_Code;
END//

CREATE PROCEDURE SEFT_Get_GLAccounts()
BEGIN
	SELECT g.Account_Id, g.Account_Code, g.Description, g.Account_Type_Code
	FROM GL_Account g
	WHERE g.Inactive <> 'Y'
	ORDER BY g.Account_Code;
END//

CREATE PROCEDURE SEFT_Get_CategoryCodes(IN IncludeInactive VARCHAR(10))
BEGIN
	SELECT c.Category_Id, c.Category_Code, c.Description
	FROM AR_Category c
	WHERE c.Inactive <> 'Y' OR COALESCE(IncludeInactive, 'N') = 'Y'
	ORDER BY c.Category_Code;
END//

CREATE PROCEDURE SEFT_Get_PaytmentMethods(IN IncludeInactive VARCHAR(10))
BEGIN
	SELECT m.Payment_Method_Id, m.Payment_Method_Code, m.Description
	FROM AR_Payment_Method m
	WHERE m.Inactive <> 'Y' OR COALESCE(IncludeInactive, 'N') = 'Y'
	ORDER BY m.Payment_Method_Code;
END//

-- Forte's response codes.
CREATE PROCEDURE SEFT_Get_ACH_ResponseCodes()
BEGIN
	SELECT r.Code, r.Name, r.Description FROM SEFT_ACH_ResponseCodes r ORDER BY r.Code;
END//

CREATE PROCEDURE SEFT_Get_ACH_IntegraPay_ResponseCodes()
BEGIN
	SELECT r.Code, r.Name, r.Description FROM SEFT_ACH_IntegraPay_ResponseCodes r ORDER BY r.Code;
END//

-- ---------------------------------------------------------------------------------------------
-- I. GL accounting periods: Future -> Open -> Closed -> Reopened -> Closed ...
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE Accounting_Period_Open(IN acct_period_id INT, IN open_date DATETIME, IN user VARCHAR(255))
BEGIN
	UPDATE GL_Accounting_Period p SET p.Status = 'O', p.Open_Date = COALESCE(open_date, CURDATE()),
		p.Modified_By = COALESCE(user, 'SedonaEFT')
	WHERE p.Accounting_Period_ID = acct_period_id AND p.Status = 'F';
END//

CREATE PROCEDURE Accounting_Period_Close(IN acct_period_id INT, IN close_date DATETIME, IN user VARCHAR(255))
BEGIN
	UPDATE GL_Accounting_Period p SET p.Status = 'C', p.Close_Date = COALESCE(close_date, CURDATE()),
		p.Modified_By = COALESCE(user, 'SedonaEFT')
	WHERE p.Accounting_Period_ID = acct_period_id AND p.Status IN ('O', 'R');
END//

CREATE PROCEDURE Accounting_Period_ReOpen(IN acct_period_id INT, IN open_date DATETIME, IN user VARCHAR(255))
BEGIN
	UPDATE GL_Accounting_Period p SET p.Status = 'R', p.Open_Date = COALESCE(open_date, CURDATE()),
		p.Modified_By = COALESCE(user, 'SedonaEFT')
	WHERE p.Accounting_Period_ID = acct_period_id AND p.Status = 'C';
END//

-- The fiscal year of the period that holds today, or else the calendar year.
CREATE PROCEDURE Accounting_Period_FiscalYear()
BEGIN
	DECLARE v_year INT DEFAULT YEAR(CURDATE());
	SELECT p.Fiscal_Year INTO v_year FROM GL_Accounting_Period p
	WHERE p.Start_Date <= CURDATE() AND p.End_Date >= CURDATE()
	ORDER BY p.Start_Date DESC LIMIT 1;
	SELECT v_year AS Fiscal_Year;
END//

-- ---------------------------------------------------------------------------------------------
-- J. Settings, security, logs
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SEFT_Application_Settings_Get()
BEGIN
	SELECT s.Automate_Submit_Trans, s.LastUpdatedUserCode, s.Authorize_Live_Service, s.Authorize_Company_Id
	FROM SEFT_Application_Settings s
	ORDER BY s.Settings_Id LIMIT 1;
END//

-- RETURN_VALUE (and hasAccess) is 1 when the user holds the access right, else 0.
CREATE PROCEDURE CS_TP_UserAccessRight(IN userId INT, IN accessIndex INT, OUT hasAccess TINYINT, OUT RETURN_VALUE INT)
BEGIN
	SET hasAccess = EXISTS (SELECT 1 FROM SS_User_Access a WHERE a.User_Id = userId AND a.Access_Index = accessIndex);
	SET RETURN_VALUE = hasAccess;
END//

-- The edit type is stored by its first letter: "Add"/"Update"/"Delete" and "A"/"U"/"D" alike.
CREATE PROCEDURE Edit_Log_Add(IN usercode VARCHAR(255), IN tablename VARCHAR(255), IN edit_type_aud VARCHAR(20),
	IN keyfield VARCHAR(255), IN keydata VARCHAR(255), IN systemcomm VARCHAR(1000), IN comments VARCHAR(4000),
	IN edit_column VARCHAR(255), IN old_data VARCHAR(4000), IN new_data VARCHAR(4000))
BEGIN
	INSERT INTO Edit_Log (Edit_Date, UserCode, TableName, Edit_Type_AUD, KeyField, KeyData, SystemComm, Comments,
		Edit_Column, Old_Data, New_Data)
	VALUES (NOW(), COALESCE(usercode, ''), COALESCE(tablename, ''), UPPER(LEFT(COALESCE(edit_type_aud, 'U'), 1)),
		COALESCE(keyfield, ''), COALESCE(keydata, ''), COALESCE(systemcomm, ''), COALESCE(comments, ''),
		COALESCE(edit_column, ''), COALESCE(old_data, ''), COALESCE(new_data, ''));
END//

CREATE PROCEDURE ErrorLog_ADD(IN Description VARCHAR(4000), IN ObjectName VARCHAR(255), IN MethodName VARCHAR(255),
	IN storedproc VARCHAR(255), IN sql_error_num INT, IN hresult_error INT)
BEGIN
	INSERT INTO ErrorLog (Error_Date, Description, ObjectName, MethodName, StoredProc, Sql_Error_Num, HResult_Error)
	VALUES (NOW(), COALESCE(Description, ''), COALESCE(ObjectName, ''), COALESCE(MethodName, ''),
		COALESCE(storedproc, ''), COALESCE(sql_error_num, 0), COALESCE(hresult_error, 0));
END//

-- ---------------------------------------------------------------------------------------------
-- K. Reconciliation runs (SEFT_Reconciliation); paymentCompanyId is the ProcessorType number
-- ---------------------------------------------------------------------------------------------

-- The latest finished run for the payment company, merchant and organization, with the number
-- of failed runs since its last successful one.
CREATE PROCEDURE SEFT_NextReconciliationTimings(IN paymentCompanyId INT, IN MerchantId VARCHAR(255),
	IN OrganizationId VARCHAR(255))
BEGIN
	DECLARE v_last INT;
	DECLARE v_failures INT DEFAULT 0;
	SELECT MAX(r.ReconcileId) INTO v_last FROM SEFT_Reconciliation r
	WHERE r.PaymentCompanyId = paymentCompanyId AND COALESCE(r.MerchantId, '') = COALESCE(MerchantId, '')
		AND COALESCE(r.OrganizationId, '') = COALESCE(OrganizationId, '') AND r.Status IS NOT NULL;
	SELECT COUNT(*) INTO v_failures FROM SEFT_Reconciliation r
	WHERE r.PaymentCompanyId = paymentCompanyId AND COALESCE(r.MerchantId, '') = COALESCE(MerchantId, '')
		AND COALESCE(r.OrganizationId, '') = COALESCE(OrganizationId, '') AND r.Status = 0
		AND r.ReconcileId > COALESCE((SELECT MAX(s.ReconcileId) FROM SEFT_Reconciliation s
			WHERE s.PaymentCompanyId = paymentCompanyId AND COALESCE(s.MerchantId, '') = COALESCE(MerchantId, '')
			AND COALESCE(s.OrganizationId, '') = COALESCE(OrganizationId, '') AND s.Status = 1), 0);
	SELECT r.ReconcileId, r.PaymentCompanyId, r.TransactionStartTime, r.TransactionEndTime, r.Status,
		v_failures AS ConsecutiveFailures
	FROM SEFT_Reconciliation r
	WHERE r.ReconcileId = v_last;
END//

-- A run that has started; its status is set when it ends.
CREATE PROCEDURE SEFT_CreateReconRecord(IN paymentCompanyId INT, IN transStartTime DATETIME, IN transEndTime DATETIME,
	IN reconStartTime DATETIME, OUT reconcileId INT)
BEGIN
	INSERT INTO SEFT_Reconciliation (PaymentCompanyId, TransactionStartTime, TransactionEndTime, ReconcileStartedOn)
	VALUES (paymentCompanyId, transStartTime, transEndTime, COALESCE(reconStartTime, NOW()));
	SET reconcileId = LAST_INSERT_ID();
END//

-- An absent transEndTime keeps the stored one.
CREATE PROCEDURE SEFT_UpdateReconStartTime(IN reconcileId INT, IN transEndTime DATETIME, IN reconStartTime DATETIME)
BEGIN
	UPDATE SEFT_Reconciliation r SET r.TransactionEndTime = COALESCE(transEndTime, r.TransactionEndTime),
		r.ReconcileStartedOn = COALESCE(reconStartTime, r.ReconcileStartedOn)
	WHERE r.ReconcileId = reconcileId;
END//

CREATE PROCEDURE SEFT_UpdateReconStatus(IN reconcileId INT, IN reconEndTime DATETIME, IN status BOOLEAN,
	IN reason VARCHAR(4000))
BEGIN
	UPDATE SEFT_Reconciliation r SET r.ReconcileEndedOn = COALESCE(reconEndTime, NOW()), r.Status = status,
		r.Reason = reason
	WHERE r.ReconcileId = reconcileId;
END//

-- When the latest run ended; NULL when none has.
CREATE PROCEDURE SEFT_GetLastReconciliationTime(OUT lastReconciliationTime DATETIME)
BEGIN
	SELECT MAX(r.ReconcileEndedOn) INTO lastReconciliationTime FROM SEFT_Reconciliation r;
END//

-- ---------------------------------------------------------------------------------------------
-- L. Dispute cache
-- ---------------------------------------------------------------------------------------------

-- Adds or updates the dispute by its token. The disputed transaction is the merchant's one with
-- that trace number; 1 when there is none.
CREATE PROCEDURE ACH_Dispute_Cache(IN Merchant_Id VARCHAR(255), IN Trace_Number VARCHAR(255), IN Status_Code INT,
	IN Dispute_Token VARCHAR(255), IN Dispute_Number VARCHAR(255), IN Last_Updated DATETIME, IN Due_Date DATETIME,
	IN Dispute_Amount DECIMAL(19,4))
BEGIN
	DECLARE v_ach INT DEFAULT COALESCE((SELECT MAX(a.ACH_Id) FROM AR_ACH a
		WHERE a.Trace_Number = Trace_Number AND a.Trace_Number <> '' AND a.Merchant_Id = Merchant_Id), 1);
	IF EXISTS (SELECT 1 FROM AR_ACH_Dispute d WHERE d.Dispute_Token = Dispute_Token) THEN
		UPDATE AR_ACH_Dispute d SET d.ACH_Id = IF(v_ach > 1, v_ach, d.ACH_Id), d.Merchant_Id = COALESCE(Merchant_Id, ''),
			d.Status_Code = COALESCE(Status_Code, 0), d.Dispute_Number = COALESCE(Dispute_Number, ''),
			d.Due_Date = COALESCE(Due_Date, '1899-12-30'), d.Last_Updated = COALESCE(Last_Updated, NOW()),
			d.Dispute_Amount = COALESCE(Dispute_Amount, 0)
		WHERE d.Dispute_Token = Dispute_Token;
	ELSE
		INSERT INTO AR_ACH_Dispute (ACH_Id, Merchant_Id, Status_Code, Dispute_Number, Dispute_Token, Due_Date,
			Last_Updated, Dispute_Amount)
		VALUES (v_ach, COALESCE(Merchant_Id, ''), COALESCE(Status_Code, 0), COALESCE(Dispute_Number, ''), Dispute_Token,
			COALESCE(Due_Date, '1899-12-30'), COALESCE(Last_Updated, NOW()), COALESCE(Dispute_Amount, 0));
	END IF;
END//

-- Adds or updates the document by its token, tied to the dispute with Dispute_Token.
CREATE PROCEDURE ACH_Document_Cache(IN Document_Token VARCHAR(255), IN Dispute_Token VARCHAR(255),
	IN Upload_Date DATETIME, IN Description VARCHAR(255), IN Filename VARCHAR(255), IN User_Code VARCHAR(255))
BEGIN
	DECLARE v_dispute INT DEFAULT COALESCE((SELECT MIN(d.Dispute_Id) FROM AR_ACH_Dispute d
		WHERE d.Dispute_Token = Dispute_Token), 1);
	IF EXISTS (SELECT 1 FROM AR_ACH_Document doc WHERE doc.Document_Token = Document_Token) THEN
		UPDATE AR_ACH_Document doc SET doc.Dispute_Id = v_dispute, doc.Dispute_Token = COALESCE(Dispute_Token, ''),
			doc.Description = COALESCE(Description, ''), doc.Filename = COALESCE(Filename, ''),
			doc.User_Code = COALESCE(User_Code, ''), doc.Upload_Date = COALESCE(Upload_Date, NOW())
		WHERE doc.Document_Token = Document_Token;
	ELSE
		INSERT INTO AR_ACH_Document (Document_Token, Dispute_Id, Dispute_Token, Description, Filename, User_Code,
			Upload_Date)
		VALUES (Document_Token, v_dispute, COALESCE(Dispute_Token, ''), COALESCE(Description, ''),
			COALESCE(Filename, ''), COALESCE(User_Code, ''), COALESCE(Upload_Date, NOW()));
	END IF;
END//

DELIMITER ;
