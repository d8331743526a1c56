-- The tables that Telvenor.Helper's own jobs write and read (SQL Server).

-- RequestLoggingMiddleware and ErrorLoggingFilter
CREATE TABLE [dbo].[TblApiRequestLogs](
	[Id] [bigint] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[RequestDate] [datetime2](7) NOT NULL,
	[RequestMethod] [nvarchar](10) NOT NULL,
	[RequestPath] [nvarchar](2000) NOT NULL,
	[RequestBody] [nvarchar](max) NULL,
	[Token] [nvarchar](max) NOT NULL,
	[UserIP] [nvarchar](64) NOT NULL,
	[UserId] [bigint] NULL,
	[IsletmeId] [bigint] NULL,
	[FirmaId] [bigint] NULL,
	[SubeId] [bigint] NULL,
	[Controller] [nvarchar](200) NOT NULL,
	[Action] [nvarchar](200) NOT NULL,
	[LocalIp] [nvarchar](64) NOT NULL,
	[Error] [nvarchar](max) NULL
)

-- OptionsModel: OptionsBaseController, OptionsOperationCache, OptionsDataSqlHelper
CREATE TABLE [dbo].[TblOptions](
	[Id] [bigint] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[IsletmeId] [bigint] NOT NULL,
	[FirmaId] [bigint] NOT NULL,
	[SubeId] [bigint] NOT NULL,
	[Modul] [nvarchar](200) NULL,
	[ParamId] [int] NOT NULL,
	[Name] [nvarchar](200) NULL,
	[GroupName] [nvarchar](200) NULL,
	[Summary] [nvarchar](max) NULL,
	[ParamType] [nvarchar](50) NULL,
	[ParamValue] [nvarchar](max) NULL
)

-- AppMenu: YetkiKontrol
CREATE TABLE [dbo].[TblCMSAppMenu](
	[Id] [bigint] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Silindi] [bit] NOT NULL DEFAULT ((0)),
	[Revizyon] [bigint] NOT NULL DEFAULT ((0)),
	[OlusturmaTarih] [datetime2](7) NOT NULL DEFAULT (getdate()),
	[DegisiklikTarih] [datetime2](7) NULL,
	[OlusturanId] [bigint] NOT NULL DEFAULT ((-1)),
	[DegistirenId] [bigint] NULL,
	[Guid] [uniqueidentifier] NOT NULL DEFAULT (newid()),
	[Aktif] [bit] NOT NULL DEFAULT ((0)),
	[Onaylandi] [bit] NOT NULL DEFAULT ((0)),
	[ApplicationId] [bigint] NOT NULL,
	[Sira] [int] NOT NULL DEFAULT ((0)),
	[Name] [nvarchar](250) NOT NULL,
	[NavigationId] [bigint] NOT NULL,
	[MasterId] [bigint] NULL,
	[Icon] [nvarchar](250) NULL,
	[YeniSekmedeAc] [bit] NOT NULL,
	[DisUrl] [bit] NOT NULL
)

-- NavigationYetki: YetkiKontrol
CREATE TABLE [dbo].[TblCMSNavYetki](
	[Id] [bigint] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[KullaniciId] [bigint] NULL,
	[KulGrupId] [bigint] NULL,
	[NavigationId] [bigint] NOT NULL,
	[Okuma] [bit] NULL,
	[Ekleme] [bit] NULL,
	[Degistirme] [bit] NULL,
	[Silme] [bit] NULL
)

-- VwGeneralGrupKullaniciInfo: the groups of each user, as YetkiKontrol reads them
CREATE TABLE [dbo].[VwGeneralGrupKullaniciInfo](
	[KullaniciId] [bigint] NOT NULL,
	[GrupId] [bigint] NOT NULL
)
