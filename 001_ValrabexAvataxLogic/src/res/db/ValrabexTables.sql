-- The add-on's own user tables, user-defined object tables and user fields on ERP tables (PostgreSQL, same SQL dialect as res/db/HANA.resx).
-- Apply once to a company database after stubs/SAPbobsCOM/schema.sql:
--   psql -h 127.0.0.1 -U valrabex -d <db> -v ON_ERROR_STOP=1 -f 001_ValrabexAvataxLogic/src/res/db/ValrabexTables.sql
-- Names as the ERP gives them: user tables "@NAME" with "Code" and "Name", UDO child tables with "Code" + "LineId", user fields "U_...".

-- Avatax settings: one row, read by AvataxSettings.Load (query AtxSettGet).
CREATE TABLE "@VALRABEX_ATX_SETT" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "Object" varchar(20),
    "U_Environment" varchar(254), "U_Account" varchar(254), "U_License" varchar(254), "U_Username" varchar(254),
    "U_Password" varchar(254), "U_comcode" varchar(254), "U_AllSeries" varchar(1) DEFAULT 'N', "U_comid" integer,
    "U_cbleftof" varchar(254), "U_cbleftdi" integer NOT NULL DEFAULT 0, "U_cbtopof" varchar(254),
    "U_cbtopdi" integer NOT NULL DEFAULT 0, "U_tpleftof" varchar(254), "U_tpleftdi" integer NOT NULL DEFAULT 0,
    "U_tptopof" varchar(254), "U_tptopdi" integer NOT NULL DEFAULT 0, "U_stleftof" varchar(254),
    "U_stleftdi" integer NOT NULL DEFAULT 0, "U_sttopof" varchar(254), "U_sttopdi" integer NOT NULL DEFAULT 0,
    "U_avbleftof" varchar(254), "U_avbleftdi" integer NOT NULL DEFAULT 0, "U_displayTaxLabel" varchar(1) DEFAULT 'N',
    "U_hidePrevTax" varchar(1) DEFAULT 'N', "U_byoption" varchar(254), "U_taxMode" varchar(254),
    "U_linetax" varchar(1) DEFAULT 'N', "U_hideValidateButton" varchar(1) DEFAULT 'N',
    "U_hidePLselection" varchar(1) DEFAULT 'N', "U_useAISadd" varchar(1) DEFAULT 'N', "U_advalsettax" varchar(1) DEFAULT 'N',
    "U_advasdstno" varchar(1) DEFAULT 'N', "U_addvaltc" varchar(254), "U_fTxCod" varchar(254), "U_atextc" varchar(254),
    "U_calcARDP" varchar(1) DEFAULT 'N', "U_postARDP" varchar(1) DEFAULT 'N', "U_balanDP" varchar(1) DEFAULT 'N',
    "U_sldputw" varchar(1) DEFAULT 'N', "U_sldputwbz" varchar(1) DEFAULT 'N', "U_itliaARDP" varchar(1) DEFAULT 'N',
    "U_lineitem" varchar(254), "U_taxonlyitem" varchar(254), "U_sdfreig" varchar(1) DEFAULT 'N',
    "U_fruseflst" varchar(1) DEFAULT 'N', "U_dnsittcod" varchar(1) DEFAULT 'N', "U_FrShtBD" varchar(1) DEFAULT 'N',
    "U_frdisc" varchar(1) DEFAULT 'N', "U_freight" varchar(254), "U_CalcOnEnter" varchar(1) DEFAULT 'N', "U_taxctr" varchar(254),
    "U_taxsta" varchar(254), "U_taxcty" varchar(254), "U_taxcou" varchar(254), "U_taxspc" varchar(254), "U_extax" varchar(254),
    "U_extaxcty" varchar(254), "U_extaxcou" varchar(254), "U_extaxsta" varchar(254), "U_extaxctr" varchar(254),
    "U_extaxspc" varchar(254), "U_extaxctrt" integer, "U_extaxstat" integer, "U_extaxcout" integer, "U_extaxctyt" integer,
    "U_extaxspct" integer, "U_askadval" varchar(1) DEFAULT 'N', "U_log" varchar(1) DEFAULT 'N', "U_DfltSvcCod" varchar(254),
    "U_taxdis" varchar(1) DEFAULT 'N', "U_exOptn" varchar(254), "U_iplist" varchar(254), "U_ipmode" varchar(254),
    "U_postas" varchar(254), "U_valButtCaption" varchar(254), "U_capitalsInAddVal" varchar(1) DEFAULT 'N',
    "U_fgtBox" varchar(1) DEFAULT 'N', "U_addUDF" varchar(1) DEFAULT 'N', "U_jrnlTaxCode" varchar(254),
    "U_addJrnl" varchar(1) DEFAULT 'N', "U_noaddiflocc" varchar(1) DEFAULT 'N', "U_dcaihast" varchar(1) DEFAULT 'N',
    "U_drdperafc" varchar(1) DEFAULT 'N', "U_drdpaafc" varchar(1) DEFAULT 'N', "U_taxAmoOv" varchar(1) DEFAULT 'N',
    "U_taxOvUdfCheck" varchar(254), "U_skipCalc" varchar(1) DEFAULT 'N', "U_skipCalUdfCheck" varchar(254),
    "U_skipComt" varchar(1) DEFAULT 'N', "U_skipComtUdf" varchar(254), "U_sgpbp" varchar(1) DEFAULT 'N',
    "U_sgpbpudf" varchar(254), "U_shEasyAddExp" varchar(1) DEFAULT 'N', "U_shEasyFreight" varchar(254),
    "U_shEasyShipCost" numeric(19,6) NOT NULL DEFAULT 0, "U_shEasyTaxExp" varchar(1) DEFAULT 'N',
    "U_shEasyExcFree" varchar(1) DEFAULT 'N', "U_shEasyLocDim" integer NOT NULL DEFAULT 0, "U_shEasyLcCRD1" varchar(254),
    "U_addrFrUdf" varchar(1) DEFAULT 'N', "U_addrFrUdfL" varchar(1) DEFAULT 'N', "U_addUdfUdf" varchar(254),
    "U_addrUdfLine" varchar(254), "U_addrUdfCity" varchar(254), "U_addrUdfState" varchar(254), "U_addrUdfCtry" varchar(254),
    "U_addrUdfZip" varchar(254), "U_vateuroen" varchar(1) DEFAULT 'N', "U_impoadll" varchar(1) DEFAULT 'N',
    "U_impoadline" varchar(254), "U_impoadcity" varchar(254), "U_impoadstate" varchar(254), "U_impoadctry" varchar(254),
    "U_impoadzip" varchar(254), "U_gpsradll" varchar(1) DEFAULT 'N', "U_gpsradline" varchar(254), "U_gpsradcity" varchar(254),
    "U_gpsradstate" varchar(254), "U_gpsradctry" varchar(254), "U_gpsradzip" varchar(254), "U_pooissf" varchar(1) DEFAULT 'N',
    "U_pooctry" varchar(254), "U_invmsgar" varchar(1) DEFAULT 'N', "U_sfwhsfudf" varchar(1) DEFAULT 'N',
    "U_sfwhsfudfn" varchar(254), "U_skipSrvDoc" varchar(1) DEFAULT 'N', "U_comCodUdf" varchar(1) DEFAULT 'N',
    "U_usedsbp" varchar(1) DEFAULT 'N', "U_dshipbpudf" varchar(254), "U_dsmuenabled" varchar(1) DEFAULT 'N',
    "U_dsmupst" varchar(254), "U_dsmuper" numeric(19,6) NOT NULL DEFAULT 0, "U_frbybr" varchar(1) DEFAULT 'N',
    "U_exdocudf" varchar(1) DEFAULT 'N', "U_sendref" varchar(1) DEFAULT 'N', "U_sendreffld" varchar(254),
    "U_sendccf" varchar(1) DEFAULT 'N', "U_sendccfn" varchar(254), "U_custcode" varchar(254), "U_itmcodfld" varchar(254),
    "U_sndicfdludf" varchar(1) DEFAULT 'N', "U_icfdludf" varchar(254), "U_vatidfld" varchar(254),
    "U_autCal1" varchar(1) DEFAULT 'N', "U_autCal2" varchar(1) DEFAULT 'N', "U_autCal3" varchar(1) DEFAULT 'N',
    "U_autCal4" varchar(1) DEFAULT 'N', "U_autCal5" varchar(1) DEFAULT 'N', "U_autCal6" varchar(1) DEFAULT 'N',
    "U_autCal7" varchar(1) DEFAULT 'N', "U_autCal8" varchar(1) DEFAULT 'N', "U_aucawr" varchar(1) DEFAULT 'N',
    "U_reCalcAfterCalc" varchar(1) DEFAULT 'N', "U_geocoalltrx" varchar(1) DEFAULT 'N', "U_miltaxenabled" varchar(1) DEFAULT 'N',
    "U_militem" varchar(254), "U_milstst" varchar(254), "U_militudf" varchar(254), "U_militudfva" varchar(254),
    "U_milper" numeric(19,6) NOT NULL DEFAULT 0, "U_cfeemode" varchar(254), "U_cfeeudf" varchar(254), "U_cfeeitcod" varchar(254),
    "U_rfco" varchar(1) DEFAULT 'N', "U_rfmn" varchar(1) DEFAULT 'N', "U_LbsiShVia" varchar(1) DEFAULT 'N'
);

-- Settings child tables: freights shown as a sum (AtxSet1Load), enabled series (AtxSet2Load), enabled states (AtxSet3Load).
CREATE TABLE "@VALRABEX_ATX_SET1" (
    "Code" varchar(50) NOT NULL, "LineId" integer NOT NULL, "Object" varchar(20),
    "U_Expns" varchar(20), "U_Name" varchar(100),
    PRIMARY KEY ("Code", "LineId")
);
CREATE TABLE "@VALRABEX_ATX_SET2" (
    "Code" varchar(50) NOT NULL, "LineId" integer NOT NULL, "Object" varchar(20),
    "U_ObjCode" varchar(20), "U_Series" integer,
    PRIMARY KEY ("Code", "LineId")
);
CREATE TABLE "@VALRABEX_ATX_SET3" (
    "Code" varchar(50) NOT NULL, "LineId" integer NOT NULL, "Object" varchar(20),
    "U_CtryC" varchar(3), "U_StatC" varchar(3),
    PRIMARY KEY ("Code", "LineId")
);

-- Freight by branch (FreightForBranchGetAll, FreightsForBranches): U_ExpnsName holds the expense code of the branch.
CREATE TABLE "@VALRABEX_ATX_FRBR" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100),
    "U_BPLId" integer NOT NULL, "U_BPLName" varchar(100), "U_ExpnsName" varchar(20)
);

-- Service Layer settings (AtxServiceLayerSettGet, form VALRABEX_ATX_SLSETT): row Code '1'.
CREATE TABLE "@VALRABEX_ATX_SLSETT" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "Object" varchar(20),
    "U_Enabled" varchar(1) DEFAULT 'N', "U_URI" varchar(254), "U_UserName" varchar(100), "U_Password" varchar(254)
);

-- CertCapture settings (CertCaptureGetSetting).
CREATE TABLE "@VALRABEX_ATX_CCSETT" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100),
    "U_URL" varchar(254), "U_UserName" varchar(100), "U_Password" varchar(254), "U_ClientCode" varchar(50)
);

-- UDO VALRABEX_ATX_LOG (TaxBiz.10.cs, TaxBizServiceLayer.10.cs): header, request lines (LOG1), jurisdiction details (LOG2).
-- Every value is written as text.
CREATE TABLE "@VALRABEX_ATX_LOG" (
    "Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "Object" varchar(20),
    "U_DocType" varchar(50), "U_CustCode" varchar(100), "U_SAPDoc" varchar(50), "U_SAPDocStr" varchar(100), "U_ExempNo" varchar(100),
    "U_VATID" varchar(100), "U_CusUsTy" varchar(50), "U_EntUsCod" varchar(50), "U_CompCode" varchar(50), "U_DocCode" varchar(100),
    "U_DocDate" varchar(50), "U_Commit" varchar(1), "U_Discount" varchar(50), "U_SalPCod" varchar(50), "U_CalcMethod" varchar(100),
    "U_VALRABEX_DFLTCMPNY" varchar(50), "U_MachineName" varchar(100),
    "U_OLine1" varchar(254), "U_OLine2" varchar(254), "U_OCity" varchar(100), "U_ORegion" varchar(50), "U_OCountry" varchar(50), "U_OZip" varchar(50),
    "U_DLine1" varchar(254), "U_DLine2" varchar(254), "U_DCity" varchar(100), "U_DRegion" varchar(50), "U_DCountry" varchar(50), "U_DZip" varchar(50),
    "U_ORReason" varchar(254), "U_ORTaxDate" varchar(50), "U_ORTaxAmount" varchar(50), "U_ORType" varchar(50),
    "U_ResTaxDate" varchar(50), "U_ResAmount" varchar(50), "U_ResTaxable" varchar(50), "U_ResExempt" varchar(50), "U_ResTax" varchar(50),
    "U_ResDiscount" varchar(50), "U_TransactionID" varchar(50), "U_Version" varchar(50)
);
CREATE TABLE "@VALRABEX_ATX_LOG1" (
    "Code" varchar(50) NOT NULL, "LineId" integer NOT NULL, "Object" varchar(20),
    "U_ItemCode" varchar(100), "U_No" varchar(50), "U_Qty" varchar(50), "U_Amount" varchar(50), "U_Disc" varchar(1),
    "U_CusUsTy" varchar(50), "U_EntUsCod" varchar(50), "U_Ref1" varchar(100), "U_ExempNo" varchar(100), "U_Desc" varchar(254),
    "U_TaxCode" varchar(50), "U_ResExemption" varchar(50), "U_ResDiscount" varchar(50), "U_ResTaxable" varchar(50), "U_ResTax" varchar(50),
    "U_TaxCalc" varchar(50), "U_ResTaxCode" varchar(50), "U_ResRate" varchar(50), "U_Taxability" varchar(50), "U_CertID" varchar(50),
    "U_Boundary" varchar(50),
    PRIMARY KEY ("Code", "LineId")
);
CREATE TABLE "@VALRABEX_ATX_LOG2" (
    "Code" varchar(50) NOT NULL, "LineId" integer NOT NULL, "Object" varchar(20),
    "U_No" varchar(50), "U_JurisType" varchar(50), "U_JurisCode" varchar(50), "U_JurisName" varchar(100), "U_Taxable" varchar(50),
    "U_NonTaxable" varchar(50), "U_Exemption" varchar(50), "U_Rate" varchar(50), "U_RateType" varchar(50), "U_Tax" varchar(50),
    "U_Country" varchar(50), "U_Region" varchar(50), "U_AuthType" varchar(50), "U_TaxName" varchar(100), "U_TaxCalcd" varchar(50),
    "U_TaxGroup" varchar(50), "U_Base" varchar(50), "U_StateAssgnd" varchar(50), "U_TaxType" varchar(50),
    PRIMARY KEY ("Code", "LineId")
);

-- User fields on the ERP's master data.
ALTER TABLE "OCRD" ADD COLUMN "U_VALRABEX_ATCOMCOD" varchar(50);
ALTER TABLE "CRD1"
    ADD COLUMN "U_VALRABEX_ADDEXCODE" varchar(50), ADD COLUMN "U_VALRABEX_EXEMPT" varchar(3) DEFAULT 'NO',
    ADD COLUMN "U_VALRABEX_CODOVERRIDE" varchar(50), ADD COLUMN "U_VALRABEX_DROPSHIP" varchar(1) DEFAULT 'N',
    ADD COLUMN "U_VALRABEX_LAT" varchar(30), ADD COLUMN "U_VALRABEX_LON" varchar(30),
    ADD COLUMN "U_VALRABEX_ENTITYCODE" varchar(50), ADD COLUMN "U_VALRABEX_VALDATE" date;
ALTER TABLE "OITM" ADD COLUMN "U_VALRABEX_TAXCODE" varchar(50);
ALTER TABLE "OITB" ADD COLUMN "U_VALRABEX_TAXCODE" varchar(50);
ALTER TABLE "OEXD" ADD COLUMN "U_VALRABEX_TAXCODE" varchar(50);
ALTER TABLE "OWHS" ADD COLUMN "U_VALRABEX_LAT" varchar(30), ADD COLUMN "U_VALRABEX_LON" varchar(30);

-- User fields on every document family of schema.sql: header O***, lines ***1, line expenses ***2, expenses ***3, address ***12.
DO $$
DECLARE
    p text;
    tax text := 'ADD COLUMN "U_VALRABEX_TAXRATE" numeric(19,6), ADD COLUMN "U_VALRABEX_TAXTAXT" numeric(19,6), '
             || 'ADD COLUMN "U_VALRABEX_TAXCODE" varchar(50), ADD COLUMN "U_VALRABEX_VATCODE" varchar(50), '
             || 'ADD COLUMN "U_VALRABEX_AVMSG" varchar(254), ADD COLUMN "U_VALRABEX_TAXCODOVER" varchar(50)';
BEGIN
    FOREACH p IN ARRAY ARRAY['QUT','RDR','DLN','RDN','INV','RIN','DPI','RRR','DRF','POR','PDN','PCH','RPC','RPD'] LOOP
        EXECUTE format('ALTER TABLE %I '
            'ADD COLUMN "U_VALRABEX_ATCAL" varchar(1) DEFAULT ''N'', ADD COLUMN "U_VALRABEX_ATCRE" varchar(1) DEFAULT ''N'', '
            'ADD COLUMN "U_VALRABEX_ATCOMCOD" varchar(50), ADD COLUMN "U_VALRABEX_TAXSATAX" numeric(19,6), '
            'ADD COLUMN "U_VALRABEX_TAXCDAT" date, ADD COLUMN "U_VALRABEX_FGTCHR" numeric(19,6), '
            'ADD COLUMN "U_VALRABEX_TAXINCL" varchar(1) DEFAULT ''N'', ADD COLUMN "U_VALRABEX_REVCALC" varchar(1) DEFAULT ''N'', '
            'ADD COLUMN "U_VALRABEX_CUUT" varchar(50), ADD COLUMN "U_VALRABEX_LOCATION" varchar(50), '
            'ADD COLUMN "U_VALRABEX_SFLOCATION" varchar(50), ADD COLUMN "U_VALRABEX_STLOCATION" varchar(50), '
            'ADD COLUMN "U_VALRABEX_TAXEXNUM" varchar(100), ADD COLUMN "U_VALRABEX_TAXODAT" date, '
            'ADD COLUMN "U_VALRABEX_DROPSHIP" varchar(1) DEFAULT ''N'', '
            'ADD COLUMN "U_VALRABEX_LAT" varchar(30), ADD COLUMN "U_VALRABEX_LON" varchar(30), '
            'ADD COLUMN "U_VALRABEX_ATXTRNS" varchar(50), ADD COLUMN "U_VALRABEX_ATXISTRI" varchar(50), '
            'ADD COLUMN "U_VALRABEX_ATXMIDVATID" varchar(50), ADD COLUMN "U_VALRABEX_ATXCFISREP" varchar(50), '
            'ADD COLUMN "U_VALRABEX_ATXFISREP" varchar(50), ADD COLUMN "U_VALRABEX_ATXSECHND" varchar(50), '
            'ADD COLUMN "U_VALRABEX_ATXSELFBILL" varchar(50), ADD COLUMN "U_VALRABEX_ATXIMPDEF" varchar(50), '
            'ADD COLUMN "U_VALRABEX_ATXBELDTH" varchar(50), ADD COLUMN "U_VALRABEX_ATXUISIMP" varchar(1) DEFAULT ''N'', '
            'ADD COLUMN "U_AISStreet" varchar(100), ADD COLUMN "U_AISBlock" varchar(100), ADD COLUMN "U_AISCity" varchar(100), '
            'ADD COLUMN "U_AISZip" varchar(20), ADD COLUMN "U_AISState" varchar(3), ADD COLUMN "U_AISCntry" varchar(3), '
            'ADD COLUMN "U_AISComp" varchar(100), ADD COLUMN "U_AISAttn" varchar(100)', 'O' || p);
        EXECUTE format('ALTER TABLE %I ' || tax || ', '
            'ADD COLUMN "U_VALRABEX_CUUT" varchar(50), ADD COLUMN "U_VALRABEX_SFLOCATION" varchar(50), '
            'ADD COLUMN "U_VALRABEX_STLOCATION" varchar(50), ADD COLUMN "U_VALRABEX_ATXUPWT" numeric(19,6), '
            'ADD COLUMN "U_VALRABEX_SHPTYPE" varchar(20)', p || '1');
        EXECUTE format('ALTER TABLE %I ' || tax, p || '2');
        EXECUTE format('ALTER TABLE %I ' || tax || ', '
            'ADD COLUMN "U_VALRABEX_ATXTWT" numeric(19,6), ADD COLUMN "U_VALRABEX_ORIADDR" varchar(8)', p || '3');
        EXECUTE format('ALTER TABLE %I '
            'ADD COLUMN "U_VALRABEX_DROPSHIPS" varchar(1) DEFAULT ''N'', ADD COLUMN "U_VALRABEX_DROPSHIPN" varchar(1) DEFAULT ''N'', '
            'ADD COLUMN "U_VALRABEX_ENTITYCODES" varchar(50), ADD COLUMN "U_VALRABEX_ADDEXCODES" varchar(50), '
            'ADD COLUMN "U_VALRABEX_CODOVERRIDES" varchar(50), ADD COLUMN "U_VALRABEX_EXEMPTS" varchar(3) DEFAULT ''NO'', '
            'ADD COLUMN "U_VALRABEX_LATS" varchar(30), ADD COLUMN "U_VALRABEX_LONS" varchar(30), '
            'ADD COLUMN "U_poolineS" varchar(254), ADD COLUMN "U_poocityS" varchar(100), ADD COLUMN "U_poostateS" varchar(3), '
            'ADD COLUMN "U_poozipS" varchar(20), ADD COLUMN "U_pooctryS" varchar(3)', p || '12');
    END LOOP;
END $$;

-- Default settings row: ExternalTax mode, sandbox, security by user (valrabex / valrabex), company DEFAULT (id 1), logging on,
-- no address validation on calculation, all series enabled. Layout anchors are items of the sales document forms:
-- buttons right of "2" (Cancel) at its top, tax price list at "16" (Remarks) 15 above it, tax and freight texts under "230"/"27".
INSERT INTO "@VALRABEX_ATX_SETT" (
    "Code", "Name", "Object", "U_Environment", "U_Username", "U_Password", "U_comcode", "U_comid", "U_AllSeries",
    "U_cbleftof", "U_cbleftdi", "U_cbtopof", "U_cbtopdi", "U_tpleftof", "U_tpleftdi", "U_tptopof", "U_tptopdi",
    "U_stleftof", "U_stleftdi", "U_sttopof", "U_sttopdi", "U_avbleftof", "U_avbleftdi",
    "U_displayTaxLabel", "U_byoption", "U_taxMode", "U_linetax", "U_addvaltc", "U_fTxCod", "U_atextc", "U_sdfreig", "U_extax",
    "U_extaxctr", "U_extaxsta", "U_extaxcou", "U_extaxcty", "U_extaxspc",
    "U_extaxctrt", "U_extaxstat", "U_extaxcout", "U_extaxctyt", "U_extaxspct",
    "U_log", "U_exOptn", "U_postas", "U_valButtCaption", "U_custcode", "U_itmcodfld", "U_vatidfld",
    "U_shEasyLocDim", "U_shEasyShipCost", "U_dsmuper", "U_milper"
) VALUES (
    '1', 'Default', 'VALRABEX_ATX_SETT', '0', 'valrabex', 'valrabex', 'DEFAULT', 1, 'Y',
    '2', 5, '2', 0, '16', 0, '16', -15,
    '230', 0, '230', 30, '2', 5,
    'Y', '1', 'ExternalTax', 'Y', 'N', 'AVATAX', 'EXEMPT', 'Y', 'AVATAX',
    'EXT_CTR -- Country', 'EXT_STA -- State', 'EXT_COU -- County', 'EXT_CTY -- City', 'EXT_SPC -- Special',
    1, 2, 3, 4, 5,
    'Y', '2', 'C', 'Validate Address', 'CardCode', 'ItemCode', 'LicTradNum',
    0, 0, 0, 0
);

-- Service Layer settings: off, pointing at a Service Layer on this machine.
INSERT INTO "@VALRABEX_ATX_SLSETT" ("Code", "Name", "Object", "U_Enabled", "U_URI", "U_UserName", "U_Password")
VALUES ('1', 'Service Layer', 'VALRABEX_ATX_SLSETT', 'N', 'http://127.0.0.1:50000/b1s/v1/', 'valrabex', 'valrabex');

-- CertCapture settings: the CertCapture service on this machine.
INSERT INTO "@VALRABEX_ATX_CCSETT" ("Code", "Name", "U_URL", "U_UserName", "U_Password", "U_ClientCode")
VALUES ('1', 'CertCapture', 'http://127.0.0.1:50100/', 'valrabex', 'valrabex', 'VALRABEX');
