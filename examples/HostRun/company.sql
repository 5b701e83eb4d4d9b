-- A little company data for a run of the add-on on the stand-in ERP (after stubs/SAPbobsCOM/schema.sql and
-- 001_ValrabexAvataxLogic/src/res/db/ValrabexTables.sql): the company, its user, a warehouse, items, a freight and two customers.
INSERT INTO "OADM" ("CompnyName", "Country", "MainCurncy", "SysCurrncy", "DecSep", "ThousSep", "SumDec", "PriceDec", "RateDec", "QtyDec", "PercentDec", "DfltWhs", "MltpBrnchs")
VALUES ('Valrabex Demo Inc', 'US', 'USD', 'USD', '.', ',', 2, 2, 4, 2, 2, '01', 'N');
INSERT INTO "ADM1" ("Street", "City", "ZipCode", "State", "Country") VALUES ('18 Technology Dr', 'Irvine', '92614', 'CA', 'US');
INSERT INTO "CINF" ("LawsSet", "EnbSgmnAct", "EnblExpns") VALUES ('US', 'N', 'Y');
INSERT INTO "OUSR" ("USERID", "USER_CODE", "U_NAME", "SUPERUSER") VALUES (1, 'manager', 'Manager', 'Y'), (2, 'clerk', 'Clerk', 'N');
INSERT INTO "OCRN" ("CurrCode", "CurrName", "ISOCurrCod") VALUES ('USD', 'US Dollar', 'USD');
INSERT INTO "OWHS" ("WhsCode", "WhsName", "Street", "City", "ZipCode", "State", "Country") VALUES ('01', 'Main', '18 Technology Dr', 'Irvine', '92614', 'CA', 'US');
INSERT INTO "OITB" ("ItmsGrpCod", "ItmsGrpNam") VALUES (100, 'Items');
INSERT INTO "OITM" ("ItemCode", "ItemName", "ItmsGrpCod", "DfltWH") VALUES ('I001', 'Widget', 100, '01'), ('I002', 'Gadget', 100, '01');
INSERT INTO "OPLN" ("ListNum", "ListName", "BASE_NUM", "Factor") VALUES (1, 'Base Price', 1, 1);
INSERT INTO "ITM1" ("ItemCode", "PriceList", "Price", "Currency") VALUES ('I001', 1, 100, 'USD'), ('I002', 1, 25, 'USD');
INSERT INTO "OEXD" ("ExpnsCode", "ExpnsName") VALUES (1, 'Freight');
INSERT INTO "OSTC" ("Code", "Name", "Rate") VALUES ('AVATAX', 'AvaTax', 0), ('EXEMPT', 'Exempt', 0);
INSERT INTO "OCRD" ("CardCode", "CardName", "CardType", "Currency", "ShipToDef", "BillToDef", "Address", "City", "ZipCode", "State1", "Country")
VALUES ('C20000', 'Acme Corp', 'C', 'USD', 'SHIP', 'BILL', '350 5th Ave', 'New York', '10001', 'NY', 'US'),
       ('C40000', 'Nowhere Ltd', 'C', 'USD', 'SHIP', 'BILL', '1 Unknown Rd', 'Springfield', '99999', 'ZZ', 'US');
INSERT INTO "CRD1" ("CardCode", "Address", "AdresType", "LineNum", "Street", "City", "ZipCode", "State", "Country", "TaxCode")
VALUES ('C20000', 'SHIP', 'S', 0, '350 5th Ave', 'New York', '10001', 'NY', 'US', 'AVATAX'),
       ('C20000', 'BILL', 'B', 1, '350 5th Ave', 'New York', '10001', 'NY', 'US', ''),
       ('C40000', 'SHIP', 'S', 0, '1 Unknown Rd', 'Springfield', '99999', 'ZZ', 'US', 'AVATAX'),
       ('C40000', 'BILL', 'B', 1, '1 Unknown Rd', 'Springfield', '99999', 'ZZ', 'US', '');
