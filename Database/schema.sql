-- Every table and column the server reads or writes, in SQL Server types. Runs as is in the sqlite3 CLI
-- (sqlite3 poker.db < Database/schema.sql), which the SqlClient stand-in (stubs/SqlClient) then serves.
-- "identity" columns are filled by the stand-in on insert; blobs are "image" and long text "ntext"
-- ("max" lengths are not SQLite syntax); "collate nocase" gives the compared text columns SQL Server's
-- case-insensitive default collation. Dates are UTC; CURRENT_TIMESTAMP is UTC in SQLite.

create table settings (
    [key] nvarchar(100) collate nocase not null primary key,
    [value] nvarchar(4000) not null
);

create table member (
    id int identity primary key,
    username nvarchar(50) collate nocase null,
    email nvarchar(200) collate nocase null,
    Password nvarchar(200) null,
    SecurityCode nvarchar(50) null,
    type int not null default 0,
    IsLocked bit not null default 0,
    idskin int not null default 0,
    idTrust int not null default 0,
    idparent int not null default 0,
    NbReferals int not null default 0,
    NbHandPlayed int not null default 0,
    DateLastLogout datetime null,
    Activation bit not null default 0,
    FirstName nvarchar(100) null,
    LastName nvarchar(100) null,
    Avatar nvarchar(200) null,
    Address nvarchar(200) null,
    City nvarchar(100) null,
    State nvarchar(100) null,
    Zip nvarchar(20) null,
    Country nvarchar(100) null,
    Phone nvarchar(50) null,
    Gender nvarchar(1) null,
    AgeGroup int null,
    DateCreate datetime null,
    Percentage decimal(18, 4) null,
    ChatBan bit null,
    RunItTwice bit not null default 0,
    Mark int not null default 0
);

create table skins (
    id int not null primary key,
    Welcome nvarchar(4000) not null default '',
    FirstDepositBonusPercentage decimal(18, 4) null,
    FirstDepositBonusMax bigint null,
    FirstDepositBonusMin bigint null,
    PointRakeBackPercentage decimal(18, 4) null,
    ReferAFriendRakeBackPercentage decimal(18, 4) null,
    WebSite nvarchar(200) null,
    EmailFrom nvarchar(200) null,
    Banner1 nvarchar(500) null,
    Banner2 nvarchar(500) null,
    BannerMobile nvarchar(500) null,
    AddText nvarchar(1000) null,
    AddLink nvarchar(500) null,
    AddTextTournaments nvarchar(1000) null,
    UrlLiveChat nvarchar(500) null,
    UrlTOS nvarchar(500) null,
    UrlWithdrawal nvarchar(500) null,
    UrlDeposit nvarchar(500) null,
    UrlLogo nvarchar(500) null,
    PopupBannerUrl varchar(500) null,
    PopupDescription nvarchar(1000) null,
    PopupTitle nvarchar(200) null,
    PopupIdTournament int null,
    PopupExpiration datetime null
);

create table accounts (
    id int identity primary key,
    idMember int not null,
    currency int not null,
    type int not null,
    amount bigint not null default 0
);

create table transactions (
    id bigint identity primary key,
    idTrust int null,
    idAccount int not null,
    Amount bigint not null,
    Balance bigint not null,
    Type int not null,
    idMember int null,
    data bigint null,
    date datetime not null
);

create table transfers (
    Id int identity primary key,
    IdMemberFrom int not null,
    IdMemberTo int not null,
    Amount bigint not null,
    currency int not null,
    Note nvarchar(500) null,
    Date datetime not null default CURRENT_TIMESTAMP
);

create table deposits (
    id bigint identity primary key,
    idMember int not null,
    Amount bigint not null,
    Currency int not null,
    GatewayId nvarchar(200) collate nocase null,
    Gateway nvarchar(200) collate nocase null,
    Date datetime null,
    DateClear datetime null,
    Memo nvarchar(500) null,
    AuthorizedBy int null
);

create table TDSTransfer (
    Id int identity primary key,
    IdMember int not null,
    AmountTransfer bigint not null,
    AmountRetained bigint not null,
    date datetime not null default CURRENT_TIMESTAMP
);

create table gifts (
    Id int identity primary key,
    IdMember int not null,
    type int not null,
    data int null,
    currency int not null,
    AmountTotal bigint not null,
    AmountRemaining bigint not null,
    Expiration datetime null,
    Providers varchar(200) not null
);

create table trusts (
    idMember int not null,
    currency int not null,
    balance bigint not null default 0,
    minRatio int null,
    maxRatio int null
);

create table TrustTransfers (
    idTrust int not null,
    Currency int not null,
    AmountTransfer bigint not null,
    PreviousBalance bigint null,
    DataType int not null,
    DataInfo bigint null
);

create table AggregateData (
    idMember int not null,
    date date not null,
    type int not null,
    amount bigint not null,
    currency int null
);

create table AffiliateReferer (
    ip varchar(50) collate nocase not null,
    ipreverse varchar(50) null,
    Affiliate varchar(100) null,
    Referer varchar(1000) null,
    idMember int null,
    data nvarchar(1000) null
);

create table tableTemplate (
    id int identity primary key,
    Type int not null,
    name nvarchar(200) not null,
    Description nvarchar(1000) null,
    Blind bigint not null default 0,
    Currency int not null default 0,
    Variant int not null default 0,
    [Limit] int not null default 0,
    TTP int not null default 0,
    EntryFee bigint null,
    Freeroll bit not null default 0,
    InitialBuyFree bit null,
    Color int null,
    MinPlayers int null,
    MaxPlayers int null,
    DayOfWeek int null,
    DateOnce datetime null,
    Time time null,
    ReBuyNb int not null default 0,
    ReBuyPeriod int not null default 0,
    ReBuyThreshold int not null default 0,
    AddOnNb int not null default 0,
    AddOnPeriod int not null default 0,
    PrizeNbWinners int null,
    PrizeGaranties bigint null,
    TimeBeforeRegistration int not null default 0,
    LateRegistrationPeriod int null,
    TimeBeforeShow int not null default 0,
    PeriodDuration int null,
    Password nvarchar(100) null,
    deleted bit not null default 0,
    SatelliteAmount bigint null,
    PreRegister varchar(4000) null,
    Private bit null,
    DepositOnly bit null,
    RestrictionOnlyPlayerWhoPaidRake bit null,
    NbChips int null,
    IsAnonymous bit null
);

create table [table] (
    id int identity primary key,
    idTournament int null,
    idTemplate int null,
    instance int null
);

create table Tournaments (
    id int identity primary key,
    idTableTemplate int null,
    instance int null,
    Currency int null,
    EntryFee bigint null,
    Fee bigint null,
    Freeroll bit null,
    datestart datetime null,
    DateEnd datetime null,
    [type] int null,
    Variant int null,
    NbPlayers int null,
    NbEntryFees int null,
    NbRebuy int null,
    NbAddon int null,
    idMemberWinner int null,
    Name nvarchar(200) null
);

create table TournamentMember (
    idTournament int not null,
    idMember int not null,
    AmountOut bigint null,
    Points float null,
    Rank int null,
    EntryWithTokenId int null,
    NbRebuy int null,
    NbAddon int null,
    DateOut datetime null
);

create table RecoveryTournaments (
    id int not null primary key,
    data image null
);

create table RecoveryRing (
    id int not null primary key,
    data image null
);

create table hand (
    id bigint identity primary key,
    idTable int null,
    NbPlayers int null,
    Currency int null,
    idTournament int null,
    Type int null,
    Variant int null,
    DateEnd datetime null,
    totalRake bigint null,
    cheat varchar(8000) null,
    cheatScore int null
);

create table HandPlayer (
    idHand bigint not null,
    idPlayer int not null,
    Bet bigint null,
    Won bigint null,
    Rake bigint null
);

create table collusion (
    Id int identity primary key,
    Name nvarchar(200) null,
    IdPlayers varchar(4000) null
);

create table BroadcastMessages (
    id int identity primary key,
    title nvarchar(4000) null,
    data image null
);

create table LogsGeneric (
    idMember int null,
    type int not null,
    value1 bigint null,
    value2 bigint null,
    text ntext null
);

-- What a start needs: the ports (TCP 9000, WebSocket 9001 and 10100, admin 9002, long polling 9003)
-- and the house (the default affiliate: new players' parent, skin and trust; it takes the whole rake).
insert into settings ([key], [value]) values ('Port', '9000');
insert into settings ([key], [value]) values ('_DefaultAffiliate', 'house');
insert into member (id, username, email, idskin, idTrust, NbReferals, Activation, DateCreate, Percentage) values (1, 'house', 'house@localhost', 1, 1, 1, 1, CURRENT_TIMESTAMP, 1);
insert into skins (id) values (1);

-- What a try needs: the web site and its e-mail templates, and the blockchain service, at the stand-ins that
-- stubs/StandIns starts (the NETeller one is at _NetTellerUrl's default, 127.0.0.1:8090); one play-money
-- Hold'em ring table (the id is given: only the SqlClient stand-in fills identity columns).
insert into settings ([key], [value]) values ('WebSite', 'http://127.0.0.1:8092/');
insert into settings ([key], [value]) values ('EmailTemplates', 'http://127.0.0.1:8092');
insert into settings ([key], [value]) values ('_BlockchainUrl', 'http://127.0.0.1:8091/');
insert into tableTemplate (id, Type, name, Blind, Currency, Variant, [Limit], TTP, MaxPlayers) values (1, 1, 'Hold''em play money', 100, 0, 0, 1, 18, 9);
