-- The ERP tables and columns that the service's source query reads.
CREATE TABLE Employees (EmployeeCode NVARCHAR(20), Name NVARCHAR(200), Sex INT, PositionCode INT, SectionCode INT,
    MaritalCode INT, Telephone NVARCHAR(50), Mobile NVARCHAR(50), EMail NVARCHAR(100), NationalityCode INT, CityCode INT,
    EngFullAddress NVARCHAR(400), ResignationDate DATETIME, IdNumber NVARCHAR(50), ContractCode INT, MDT DATETIME);
CREATE TABLE MappingResources (MappingResourceCode INT PRIMARY KEY, Name NVARCHAR(100));
CREATE TABLE Positions (PositionCode INT PRIMARY KEY, MappingCode INT);
CREATE TABLE Sections (SectionCode INT PRIMARY KEY, ProgramMappingCode INT, CollegeMappingCode INT, DepartmentMappingCode INT);
CREATE TABLE Nationality (NationalityCode INT PRIMARY KEY, MappingCode INT);
CREATE TABLE Cities (CityCode INT PRIMARY KEY, MappingCode INT);
CREATE TABLE [Contract] (ContractCode INT PRIMARY KEY, MappingCode INT);
