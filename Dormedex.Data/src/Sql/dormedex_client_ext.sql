-- Client extension tables (DGC_*). Every object is IF NOT EXISTS: DormedexSchemaEnsure runs the
-- whole script again whenever one of them is missing.

CREATE TABLE IF NOT EXISTS DGC_SchemaInfo (Key TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS DGC_PushState (Id INTEGER PRIMARY KEY, MatchSource INTEGER, KitKey TEXT, ProfileId INTEGER, GatherFingerprint TEXT, PushedAt TEXT, ClientVersion TEXT);
CREATE TABLE IF NOT EXISTS DGC_ManualMatch (ManualMatchGuid TEXT PRIMARY KEY, KitSource INTEGER, KitKey TEXT, PersonGuid TEXT, DisplayName TEXT, SharedCm REAL, TreeSource TEXT, TreeKey TEXT, WikiTreeAnchorId TEXT, Notes TEXT, DateCreated TEXT, DateUpdated TEXT);
CREATE TABLE IF NOT EXISTS DGC_PersonLink (Id INTEGER PRIMARY KEY, PersonGuidA TEXT, PersonGuidB TEXT, LinkType TEXT, Confidence INTEGER, Sources TEXT, Notes TEXT, DateCreated TEXT, DateUpdated TEXT);
CREATE TABLE IF NOT EXISTS DGC_PersonSourceLink (Id INTEGER PRIMARY KEY, PersonGuid TEXT, SourceKind TEXT, TreeKey TEXT, ExternalPersonId TEXT, TreeName TEXT, DateCreated TEXT);
CREATE TABLE IF NOT EXISTS DGC_TreeNodeDecision (Id INTEGER PRIMARY KEY, Kind TEXT NOT NULL, KeyA TEXT NOT NULL, KeyB TEXT NOT NULL, DisplayA TEXT, DisplayB TEXT, KeyVersion INTEGER, DateCreated TEXT, CHECK (Kind <> 'distinct' OR KeyA < KeyB));
CREATE TABLE IF NOT EXISTS DGC_TreeNodeIdentity (Id INTEGER PRIMARY KEY, MergeKey TEXT, Provider TEXT, ExternalId TEXT, DisplayName TEXT, Years TEXT, KeyVersion INTEGER, DateCreated TEXT);
CREATE TABLE IF NOT EXISTS DGC_SurnameVariant (Id INTEGER PRIMARY KEY, PrimarySurname TEXT, AlternateSurname TEXT, Source TEXT, DateCreated TEXT);

CREATE INDEX IF NOT EXISTS DGC_PushStateKitIdx on DGC_PushState (MatchSource, KitKey);
CREATE INDEX IF NOT EXISTS DGC_ManualMatchKitIdx on DGC_ManualMatch (KitSource, KitKey);
CREATE INDEX IF NOT EXISTS DGC_PersonSourceLinkIdx on DGC_PersonSourceLink (SourceKind, TreeKey, ExternalPersonId);
CREATE INDEX IF NOT EXISTS DGC_TreeNodeDecisionIdx on DGC_TreeNodeDecision (Kind, KeyA);
CREATE INDEX IF NOT EXISTS DGC_TreeNodeIdentityIdx on DGC_TreeNodeIdentity (MergeKey, Provider);
