-- Rows every new DORMEDEX file starts with.

INSERT INTO Settings (Version) VALUES (3);

INSERT INTO StatusCodes (StatusCode, StatusName, isHidden, NoDelete) VALUES (0, 'Not Applicable', 0, 1);
INSERT INTO StatusCodes (StatusCode, StatusName, isHidden, NoDelete) VALUES (1, 'Active', 0, 1);
INSERT INTO StatusCodes (StatusCode, StatusName, isHidden, NoDelete) VALUES (5, 'MRCA Confirmed', 0, 1);

-- Codes 0-6 as in Dormedex.Core.Import.VendorSource; Id = code + 1 (the late sources 7 and 8 take Ids 8 and 9).
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (1, 0, 'Combined', 'All', '&h00404040', 0, 1, 1);
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (2, 1, '23andMe', '23', '&h00C0307F', 1, 1, 1);
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (3, 2, 'FTDNA', 'FT', '&h00205FA0', 1, 1, 1);
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (4, 3, 'GEDmatch', 'GM', '&h00E08000', 1, 1, 1);
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (5, 4, 'CoA', 'CoA', '&h00008080', 1, 1, 1);
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (6, 5, 'Ancestry', 'AN', '&h0060A020', 0, 0, 1);
INSERT INTO Sources (Id, SourceCode, SourceName, ShortName, ColorMe, DivideBasePairs, HasSegmentData, NoDelete) VALUES (7, 6, 'MyHeritage', 'MH', '&h00D04010', 1, 1, 1);
