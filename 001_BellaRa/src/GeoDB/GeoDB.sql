-- Schema of a .gdb file, as GeoDB reads it.
-- Coordinates are GeoHelper.DegreeToInt32 integers. Name is a plain name, or lines of
-- "lang<TAB>name" with "n" for the local name; FeatureTypes are lines of "key<TAB>value".
-- The boundaries are blobs of int32 (lat, lon) pairs, as GeoDB.CoordsToBlob writes them.
CREATE TABLE GeoDB (
    FormatCompatibility INTEGER NOT NULL,
    Build TEXT,
    Description TEXT
);

CREATE TABLE AdminLevels (
    CountryCode TEXT NOT NULL,
    OsmAdminLevel INTEGER NOT NULL,
    AdminLevel INTEGER NOT NULL,
    PRIMARY KEY (CountryCode, OsmAdminLevel)
);

CREATE TABLE Features (
    MinLat INTEGER NOT NULL,
    MaxLat INTEGER NOT NULL,
    MinLon INTEGER NOT NULL,
    MaxLon INTEGER NOT NULL,
    Name TEXT NOT NULL,
    FeatureTypes TEXT NOT NULL,
    Boundary BLOB,
    InnerSimplifiedBoundary BLOB,
    OuterSimplifiedBoundary BLOB
);

CREATE INDEX FeaturesBox ON Features (MinLat, MaxLat, MinLon, MaxLon);
