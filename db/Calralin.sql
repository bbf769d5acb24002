-- The service's database, for MariaDB: its tables and the stored procedures that it calls.
-- Loading it again keeps the rows.
CREATE DATABASE IF NOT EXISTS calralin CHARACTER SET utf8mb4 COLLATE utf8mb4_uca1400_as_ci;
USE calralin;
CREATE USER IF NOT EXISTS 'calralin'@'localhost' IDENTIFIED BY 'calralin';
GRANT ALL ON calralin.* TO 'calralin'@'localhost';

CREATE TABLE IF NOT EXISTS Digicard (
  CardNumber VARCHAR(32) NOT NULL PRIMARY KEY,
  ClientID INT NOT NULL,
  IDNumber VARCHAR(32) NOT NULL,
  FirstName VARCHAR(64) NOT NULL,
  SurName VARCHAR(64) NOT NULL,
  Sent BOOLEAN NOT NULL DEFAULT FALSE
);

CREATE TABLE IF NOT EXISTS Person (
  IDNumber VARCHAR(32) NOT NULL PRIMARY KEY,
  FirstName VARCHAR(64) NOT NULL,
  SurName VARCHAR(64) NOT NULL,
  Gender VARCHAR(16) NOT NULL,
  StreetAddress VARCHAR(128) NOT NULL,
  ZipCode VARCHAR(16) NOT NULL,
  DateOfBirth VARCHAR(32) NOT NULL
);

DELIMITER //

-- All of the client's digicards.
CREATE OR REPLACE PROCEDURE Calralin_Digicard_Full(IN ClientID INT)
  SELECT CardNumber, IDNumber, FirstName, SurName FROM Digicard d WHERE d.ClientID = ClientID ORDER BY CardNumber //

-- The client's digicards not sent in an earlier response; those returned count as sent.
CREATE OR REPLACE PROCEDURE Calralin_Digicard_Response_Diff(IN ClientID INT)
BEGIN
  START TRANSACTION;
  SELECT CardNumber, IDNumber, FirstName, SurName FROM Digicard d
    WHERE d.ClientID = ClientID AND NOT d.Sent ORDER BY CardNumber FOR UPDATE;
  UPDATE Digicard d SET d.Sent = TRUE WHERE d.ClientID = ClientID AND NOT d.Sent;
  COMMIT;
END //

-- Verified is 1 when a person with that IDNumber is stored with all six other values as given.
CREATE OR REPLACE PROCEDURE Calralin_Response(IN FirstName VARCHAR(64), IN SurName VARCHAR(64), IN Gender VARCHAR(16),
  IN StreetAddress VARCHAR(128), IN ZipCode VARCHAR(16), IN DateOfBirth VARCHAR(32), IN IDNumber VARCHAR(32))
  SELECT IDNumber, EXISTS (SELECT 1 FROM Person p WHERE p.IDNumber = IDNumber AND p.FirstName = FirstName
    AND p.SurName = SurName AND p.Gender = Gender AND p.StreetAddress = StreetAddress AND p.ZipCode = ZipCode
    AND p.DateOfBirth = DateOfBirth) AS Verified //

DELIMITER ;
