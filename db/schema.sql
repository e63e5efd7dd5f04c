-- MariaDB schema of the PG database: stored Razorpay requests, recorded bank responses, messages
CREATE TABLE IF NOT EXISTS tblPGRazorpayRequest (
    sRazorpayOrderID VARCHAR(64) NOT NULL PRIMARY KEY,
    sRequestQuery TEXT NOT NULL,
    sMemberPassword VARCHAR(512) NOT NULL
);

CREATE TABLE IF NOT EXISTS tblPGBankResponse (
    nBankResponseID INT AUTO_INCREMENT PRIMARY KEY,
    sBankRefNo VARCHAR(64), sTxnRefNo VARCHAR(64), sAmount VARCHAR(32), sResponseTime VARCHAR(64),
    sStatus VARCHAR(16), sStatusDescription TEXT, sVPABuyer VARCHAR(128), sAccountNo VARCHAR(64),
    sUPIPaymentId VARCHAR(64), sRequestedParameters TEXT,
    dCreated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY (sBankRefNo)
);

CREATE TABLE IF NOT EXISTS tblPGMessage (
    sMsgCode VARCHAR(16) NOT NULL PRIMARY KEY,
    sMsgValue TEXT NOT NULL
);
INSERT IGNORE INTO tblPGMessage VALUES ('A5', '<p><b>Response Not Received, Kindly check the status in Funds Report/Funds View !!! </b></p>');

DELIMITER //
CREATE OR REPLACE PROCEDURE stp_PGGetRazorpayRequest(IN p_sRazorpayOrderID VARCHAR(64))
BEGIN
    SELECT sRequestQuery, sMemberPassword FROM tblPGRazorpayRequest WHERE sRazorpayOrderID = p_sRazorpayOrderID;
    SELECT * FROM tblPGBankResponse WHERE sBankRefNo = p_sRazorpayOrderID;
END //

CREATE OR REPLACE PROCEDURE stp_PGSaveBankResponse(IN p_sBankRefNo VARCHAR(64), IN p_sTxnRefNo VARCHAR(64), IN p_sAmount VARCHAR(32),
    IN p_sResponseTime VARCHAR(64), IN p_sStatus VARCHAR(16), IN p_sStatusDescription TEXT, IN p_sVPABuyer VARCHAR(128),
    IN p_sAccountNo VARCHAR(64), IN p_sUPIPaymentId VARCHAR(64), IN p_sRequestedParameters TEXT)
BEGIN
    INSERT INTO tblPGBankResponse (sBankRefNo, sTxnRefNo, sAmount, sResponseTime, sStatus, sStatusDescription, sVPABuyer, sAccountNo, sUPIPaymentId, sRequestedParameters)
    VALUES (p_sBankRefNo, p_sTxnRefNo, p_sAmount, p_sResponseTime, p_sStatus, p_sStatusDescription, p_sVPABuyer, p_sAccountNo, p_sUPIPaymentId, p_sRequestedParameters);
END //

CREATE OR REPLACE PROCEDURE stp_PGGetMsgCodeValue(IN p_sMsgCode VARCHAR(16))
BEGIN
    SELECT sMsgValue FROM tblPGMessage WHERE sMsgCode = p_sMsgCode;
END //
DELIMITER ;
