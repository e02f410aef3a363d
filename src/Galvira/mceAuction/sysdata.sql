-- Schema of sysdata.mdb. -1 in a state column means "never seen".
CREATE TABLE mceAuctionListener (
    user_id TEXT,
    item_id TEXT,
    oldplaceInDutch INTEGER DEFAULT -1,
    bidListOutbids INTEGER DEFAULT -1,
    notifyCheck INTEGER DEFAULT -1,
    oldQuantitySold INTEGER DEFAULT -1,
    oldBidCount INTEGER DEFAULT -1
);
-- resvalue2 holds the native text, resvalue1 its translation.
CREATE TABLE resstrings (
    resvalue1 TEXT,
    resvalue2 TEXT
);
