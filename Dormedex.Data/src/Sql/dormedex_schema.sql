-- DORMEDEX schema version 3: a plain SQLite database.
-- One line per CREATE TABLE and per CREATE INDEX: DormedexSchemaEnsure reads this file line by line
-- to add the v3 tables and their indexes to an older file.

CREATE TABLE Settings (Id INTEGER PRIMARY KEY, Version INTEGER NOT NULL);
CREATE TABLE Relatives (Id INTEGER PRIMARY KEY, PersonGuid TEXT, RelativeName TEXT, GivenName TEXT, Surname TEXT, Sex TEXT, MaternalHaplogroup TEXT, PaternalHaplogroup TEXT, Ethnicity TEXT, SurnameList TEXT, FamilyLocations TEXT, ContactName TEXT, ContactEmail TEXT, Status INTEGER DEFAULT 0, StatusDate TEXT, DataSource INTEGER, WikiTreeId TEXT, FamilySearchId TEXT, isProfileRelative INTEGER DEFAULT 0, IsTreeAncestor INTEGER DEFAULT 0, BirthDate TEXT, BirthYear INTEGER, BirthPlace TEXT, DeathDate TEXT, DeathYear INTEGER, DeathPlace TEXT, UserDefined TEXT, AhnentafelLocked INTEGER DEFAULT 0);
CREATE TABLE Profiles (Id INTEGER PRIMARY KEY, Name TEXT, ProfileInitials TEXT, Comments TEXT, ProfileOrder INTEGER, RelativeId INTEGER, ImportExistingOnly INTEGER DEFAULT 0);
CREATE TABLE ProfileToRelative (Id INTEGER PRIMARY KEY, ProfileId INTEGER NOT NULL, RelativeId INTEGER NOT NULL, DNAShared REAL, LargestSegment REAL, Segments INTEGER, Side TEXT, Relationship TEXT, FamilyGroup TEXT, MRCANote TEXT, UNIQUE (ProfileId, RelativeId) ON CONFLICT IGNORE);
CREATE TABLE ProfileToMatches (Id INTEGER PRIMARY KEY, ProfileId INTEGER, MatchId INTEGER, RelativeId INTEGER, Side TEXT, GroupName TEXT, isConfirmed INTEGER DEFAULT 0, isHidden INTEGER DEFAULT 0);
CREATE TABLE MatchKeys (Id INTEGER PRIMARY KEY, MatchSource INTEGER NOT NULL, MatchKey TEXT NOT NULL, MatchName TEXT, RelativeId INTEGER, isPrimaryKey INTEGER DEFAULT 0, UNIQUE (MatchSource, MatchKey));
CREATE TABLE Matches (Id INTEGER PRIMARY KEY, RelativeId1 INTEGER, RelativeId2 INTEGER, MatchSource INTEGER, Chr INTEGER, StartPoint REAL, EndPoint REAL, cMs REAL, SNPs INTEGER, NumSegments INTEGER, LargestSegment REAL, DateAdded TEXT);
CREATE TABLE ICWs (Id INTEGER PRIMARY KEY, RelativeId1 INTEGER, RelativeId2 INTEGER, MatchSource INTEGER, cMs REAL, NumSegments INTEGER, LargestSegment REAL, DateAdded TEXT);
CREATE TABLE Ahnentafels (Id INTEGER PRIMARY KEY, RelativeId INTEGER, Seq INTEGER, Surname TEXT, StdSurname TEXT, Name TEXT, Sex TEXT, BirthYear INTEGER, BirthPlace TEXT, DeathYear INTEGER, DeathPlace TEXT, GroupName TEXT, EventSummary TEXT);
CREATE TABLE RelativeNotes (Id INTEGER PRIMARY KEY, RelativeId INTEGER, DateCreated TEXT, DateUpdated TEXT, ResearchNotes TEXT);
CREATE TABLE RelativeLinks (Id INTEGER PRIMARY KEY, ProfileId INTEGER, RelativeId INTEGER, DataSource INTEGER, TheURL TEXT, TypeURL TEXT);
CREATE TABLE Sources (Id INTEGER PRIMARY KEY, SourceCode INTEGER NOT NULL, SourceName TEXT, ShortName TEXT, ColorMe TEXT, DivideBasePairs INTEGER DEFAULT 0, HasSegmentData INTEGER DEFAULT 1, NoDelete INTEGER DEFAULT 0);
CREATE TABLE StatusCodes (StatusCode INTEGER PRIMARY KEY, StatusName TEXT, isHidden INTEGER DEFAULT 0, NoDelete INTEGER DEFAULT 0);
CREATE TABLE GroupColors (Id INTEGER PRIMARY KEY, GroupName TEXT, ColorMe TEXT);
CREATE TABLE Surnames (Id INTEGER PRIMARY KEY, Surname TEXT, AlternateList TEXT);
CREATE TABLE Templates (Id INTEGER PRIMARY KEY, Provider TEXT, DataSource TEXT, Description TEXT, DatabaseTable TEXT, InputColumns TEXT, Instructions TEXT, InputType TEXT, ProfileLocation TEXT, HasHeaderRow INTEGER DEFAULT 1, RecordImport INTEGER DEFAULT 0);
CREATE TABLE ImportList (Id INTEGER PRIMARY KEY, ProfileId INTEGER, TemplateName TEXT, ImportDate TEXT, Added INTEGER, ElapsedTime INTEGER);
CREATE TABLE WorkingDocuments (Id INTEGER PRIMARY KEY, ProfileId INTEGER, Seq INTEGER, AncestorName TEXT, WorkingDocument TEXT, ColumnAlignments TEXT, GroupName TEXT);
CREATE TABLE Narratives (Id INTEGER PRIMARY KEY, ProfileId INTEGER, GroupName TEXT, Narrative TEXT, ColumnAlignments TEXT);
CREATE TABLE DocumentPointers (Id INTEGER PRIMARY KEY, WorkingKey INTEGER, ProfileId INTEGER);
CREATE TABLE FalsePositiveSegments (Id INTEGER PRIMARY KEY, ProfileId INTEGER, Chr INTEGER, StartPoint REAL, EndPoint REAL);
CREATE TABLE Gaps (Id INTEGER PRIMARY KEY, ProfileId INTEGER);
CREATE TABLE Segments (Id INTEGER PRIMARY KEY, ProfileId INTEGER);

CREATE TABLE PersonRelationships (Id INTEGER PRIMARY KEY, PersonId INTEGER, RelatedPersonId INTEGER, PersonGuid TEXT, RelatedPersonGuid TEXT, RelationType TEXT, Confidence INTEGER, ConfidenceLabel TEXT, Sources TEXT, DnaConfirmed INTEGER DEFAULT 0, Notes TEXT, TreeId TEXT, DateCreated TEXT, DateUpdated TEXT);
CREATE TABLE AhnentafelPersons (Id INTEGER PRIMARY KEY, OwnerPersonId INTEGER, Seq INTEGER, AncestorPersonId INTEGER);
CREATE TABLE StagingPersonDuplicate (Id INTEGER PRIMARY KEY, PersonId INTEGER, DuplicatePersonId INTEGER);
CREATE TABLE MergeProvenance (Id INTEGER PRIMARY KEY, SurvivorPersonId INTEGER, MergedPersonId INTEGER, MergedPersonGuid TEXT, MergedSnapshot TEXT, Method TEXT, MergeSource TEXT, MergedDate TEXT, IsUndone INTEGER DEFAULT 0);
CREATE TABLE PersonIdentityCandidate (Id INTEGER PRIMARY KEY, PersonId INTEGER, Provider TEXT, ExternalId TEXT, ExternalNumericId INTEGER, Confidence INTEGER, MatchReason TEXT, Status TEXT, ComputeDate TEXT);
CREATE TABLE PersonTreeAnchor (Id INTEGER PRIMARY KEY, PersonId INTEGER, AncestorPersonId INTEGER, Provider TEXT, Depth INTEGER, TreeName TEXT, Confidence INTEGER, TreeHash TEXT, ComputeDate TEXT);
CREATE TABLE PersonCommonAncestor (Id INTEGER PRIMARY KEY, PersonIdA INTEGER, PersonIdB INTEGER, AncestorPersonId INTEGER, Provider TEXT, GenerationA INTEGER, GenerationB INTEGER, IsMrca INTEGER DEFAULT 0, RelationshipLabel TEXT, Consistency TEXT, ComputeDate TEXT);
CREATE TABLE AncestorHub (Id INTEGER PRIMARY KEY, ProfileId INTEGER, AncestorPersonId INTEGER, Provider TEXT, MemberCount INTEGER, MinGeneration INTEGER, TopSharedCm REAL, ComputeDate TEXT);
CREATE TABLE AncestorHubMember (Id INTEGER PRIMARY KEY, HubId INTEGER REFERENCES AncestorHub (Id) ON DELETE CASCADE, PersonId INTEGER, ViaAncestorPersonId INTEGER, Generation INTEGER, SharedCm REAL);

CREATE UNIQUE INDEX PersonGuidIdx on Relatives (PersonGuid);
CREATE INDEX WikiTreeIdIdx on Relatives (WikiTreeId);
CREATE INDEX FamilySearchIdIdx on Relatives (FamilySearchId);
CREATE INDEX ProfileToRelativeRelativeIdx on ProfileToRelative (RelativeId);
CREATE INDEX ProfileToMatchesProfileIdx on ProfileToMatches (ProfileId);
CREATE INDEX ProfileToMatchesMatchIdx on ProfileToMatches (MatchId);
CREATE INDEX MatchKeysRelativeIdx on MatchKeys (RelativeId);
CREATE INDEX MatchesRelative1Idx on Matches (RelativeId1);
CREATE INDEX MatchesRelative2Idx on Matches (RelativeId2);
CREATE INDEX ICWsRelative1Idx on ICWs (RelativeId1);
CREATE INDEX ICWsRelative2Idx on ICWs (RelativeId2);
CREATE INDEX AhnentafelsRelativeIdx on Ahnentafels (RelativeId, Seq);
CREATE INDEX AhnentafelsGroupIdx on Ahnentafels (GroupName);
CREATE INDEX RelativeNotesRelativeIdx on RelativeNotes (RelativeId);
CREATE INDEX RelativeLinksRelativeIdx on RelativeLinks (RelativeId);
CREATE INDEX PersonRelationshipsPersonIdx on PersonRelationships (PersonId);
CREATE INDEX PersonRelationshipsRelatedIdx on PersonRelationships (RelatedPersonId);
CREATE INDEX AhnentafelPersonsOwnerIdx on AhnentafelPersons (OwnerPersonId, Seq);
CREATE INDEX MergeProvenanceSurvivorIdx on MergeProvenance (SurvivorPersonId);
CREATE INDEX MergeProvenanceGuidIdx on MergeProvenance (MergedPersonGuid);
CREATE INDEX PersonIdentityCandidatePersonIdx on PersonIdentityCandidate (PersonId, Provider);
CREATE INDEX PersonTreeAnchorPersonIdx on PersonTreeAnchor (PersonId, Provider);
CREATE INDEX PersonCommonAncestorPairIdx on PersonCommonAncestor (PersonIdA, PersonIdB);
CREATE INDEX AncestorHubProfileIdx on AncestorHub (ProfileId, Provider);
CREATE INDEX AncestorHubMemberHubIdx on AncestorHubMember (HubId);
