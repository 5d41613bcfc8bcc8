/*
 * Opens read-only SQLite connections to the newest card database and client localization files in
 * the extra directory, prepares the queries that run on them, and lets callers exchange the game's
 * own connection and command references for these. The static constructor does all the opening
 * once. It checks the card database with a schema-only run of the record query and sets EnableFlag
 * only when every connection and command exists. Each Swap method toggles: a foreign reference is
 * saved in the matching backup field and replaced by this manager's object, and passing that
 * object back returns the saved reference and clears the backup.
 */
using GreClient.CardData.ImportExport;
using MtgaMod.Helper;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;

namespace MtgaMod.Manager
{
    /// <summary>
    /// 数据库与本地化管理器
    /// 
    /// 负责打开游戏的卡牌数据库和客户端本地化数据库，包括：
    /// - 卡牌数据库连接和查询命令的准备
    /// - 枚举值本地化查询命令的准备
    /// - 与游戏原有连接和命令进行交换
    /// 
    /// 初始化过程中的数据库错误会被捕获，不会崩溃客户端。
    /// </summary>
    internal static class LocalizationManager
    {
        #region 文件搜索模式

        // MTG Arena 客户端数据库文件的命名模式
        private const string CARD_DATABASE_WILD = "Raw_CardDatabase*.mtga";
        /// <summary>
        /// The trailing wildcard lets several files match, and the path properties choose the one
        /// with the newest creation time.
        /// </summary>
        private const string CLIENT_LOCALIZATION_WILD = "Raw_ClientLocalization*.mtga";

        #endregion

        #region 可变访问器 - 静态属性

        /// <summary>
        /// 本地化管理器是否已启用
        /// 
        /// true: 数据库文件已找到，所有连接和命令均已准备好
        /// false: 数据库文件不存在或初始化失败
        /// </summary>
        private static bool _enableFlag;
        /// <summary>
        /// Only the static constructor sets this. It becomes true only on the path where every
        /// checked field is non-null.
        /// </summary>
        public static bool EnableFlag => _enableFlag;

        /// <summary>
        /// GRE卡牌数据库的主连接
        /// </summary>
        private static SqliteConnection _greDbConnection;
        /// <summary>
        /// The enum command shares this connection. The direct and cards connections are separate
        /// connections to the same file.
        /// </summary>
        public static SqliteConnection GreDbConnection => _greDbConnection;

        /// <summary>
        /// GRE卡牌数据库的备份连接（用于SwapGreDbConnection）
        /// </summary>
        private static SqliteConnection _oldGreDbConnection;
        /// <summary>
        /// Holds whatever was passed to the first SwapGreDbConnection call, possibly null, until a
        /// call with GreDbConnection returns it.
        /// </summary>
        public static SqliteConnection OldGreDbConnection => _oldGreDbConnection;

        /// <summary>
        /// 获取枚举值的SQL命令对象
        /// </summary>
        private static SqliteCommand _dbGetEnumCommand;
        public static SqliteCommand DbGetEnumCommand => _dbGetEnumCommand;

        /// <summary>
        /// 获取枚举值的SQL命令对象（备份）
        /// </summary>
        private static SqliteCommand _oldDbGetEnumCommand;
        public static SqliteCommand OldDbGetEnumCommand => _oldDbGetEnumCommand;

        /// <summary>
        /// 卡牌数据库直接查询连接
        /// </summary>
        private static SqliteConnection _directDbConnection;
        public static SqliteConnection DirectDbConnection => _directDbConnection;

        /// <summary>
        /// 卡牌数据库直接查询连接（备份）
        /// </summary>
        private static SqliteConnection _oldDirectDbConnection;
        public static SqliteConnection OldDirectDbConnection => _oldDirectDbConnection;

        /// <summary>
        /// 按TitleId查询卡牌的SQL命令
        /// </summary>
        private static SqliteCommand _dbCommandCardsByTitleId;
        /// <summary>
        /// Runs on DirectDbConnection, like the ArtId and ExpansionCode commands, and returns
        /// matching rows in ascending GrpId order.
        /// </summary>
        public static SqliteCommand DbCommandCardsByTitleId => _dbCommandCardsByTitleId;

        /// <summary>
        /// 按TitleId查询卡牌的SQL命令（备份）
        /// </summary>
        private static SqliteCommand _oldDbCommandCardsByTitleId;
        public static SqliteCommand OldDbCommandCardsByTitleId => _oldDbCommandCardsByTitleId;

        /// <summary>
        /// 按ArtId查询卡牌的SQL命令
        /// </summary>
        private static SqliteCommand _dbCommandCardsByArtId;
        public static SqliteCommand DbCommandCardsByArtId => _dbCommandCardsByArtId;

        /// <summary>
        /// 按ArtId查询卡牌的SQL命令（备份）
        /// </summary>
        private static SqliteCommand _oldDbCommandCardsByArtId;
        public static SqliteCommand OldDbCommandCardsByArtId => _oldDbCommandCardsByArtId;

        /// <summary>
        /// 按扩展集编号查询卡牌的SQL命令
        /// </summary>
        private static SqliteCommand _dbCommandCardsByExpansionCode;
        public static SqliteCommand DbCommandCardsByExpansionCode => _dbCommandCardsByExpansionCode;

        /// <summary>
        /// 按扩展集编号查询卡牌的SQL命令（备份）
        /// </summary>
        private static SqliteCommand _oldDbCommandCardsByExpansionCode;
        public static SqliteCommand OldDbCommandCardsByExpansionCode => _oldDbCommandCardsByExpansionCode;

        /// <summary>
        /// 卡牌数据库连接
        /// </summary>
        private static SqliteConnection _cardsDbConnection;
        public static SqliteConnection CardsDbConnection => _cardsDbConnection;

        /// <summary>
        /// 卡牌数据库连接（备份）
        /// </summary>
        private static SqliteConnection _oldCardsDbConnection;
        public static SqliteConnection OldCardsDbConnection => _oldCardsDbConnection;

        /// <summary>
        /// 按ID查询卡牌记录的SQL命令
        /// </summary>
        private static SqliteCommand _dbRecordCommand;
        /// <summary>
        /// Uses the same SELECT text and id parameter that the compatibility check prepares, but on
        /// its own connection.
        /// </summary>
        public static SqliteCommand DbRecordCommand => _dbRecordCommand;

        /// <summary>
        /// 按ID查询卡牌记录的SQL命令（备份）
        /// </summary>
        private static SqliteCommand _oldDbRecordCommand;
        public static SqliteCommand OldDbRecordCommand => _oldDbRecordCommand;

        /// <summary>
        /// 客户端本地化数据库连接
        /// </summary>
        private static SqliteConnection _clientLocalizationConnection;
        /// <summary>
        /// No command is prepared on this connection here; it is only opened and exchanged.
        /// </summary>
        public static SqliteConnection ClientLocalizationConnection => _clientLocalizationConnection;

        /// <summary>
        /// 客户端本地化数据库连接（备份）
        /// </summary>
        private static SqliteConnection _oldClientLocalizationConnection;
        public static SqliteConnection OldClientLocalizationConnection => _oldClientLocalizationConnection;

        #endregion

        #region 计算属性

        /// <summary>
        /// 卡牌数据库文件的完整路径
        /// 
        /// 动态搜索extra目录中最新创建的卡牌数据库文件。
        /// 如果不存在则返回null
        /// </summary>
        private static string CardDbPath => new System.IO.DirectoryInfo(DirectoryHelper.ExtraDirectory).GetFiles(CARD_DATABASE_WILD).OrderByDescending(f => f.CreationTime).FirstOrDefault()?.FullName;

        /// <summary>
        /// 验证卡牌数据库是否与当前游戏版本兼容
        /// 
        /// 某些数据库可能来自旧版游戏版本，缺少新增字段，
        /// 导致SELECT查询失败。此方法通过执行一个测试查询来验证数据库兼容性。
        /// 
        /// 兼容性检查不会读取完整记录，只需验证查询能否执行成功，
        /// 这样就能捕捉字段缺失导致的SQL错误。
        /// </summary>
        /// <param name="connection">卡牌数据库连接</param>
        /// <returns>数据库是否兼容</returns>
        private static bool ValidateCardDatabaseCompatibility(SqliteConnection connection)
        {
            try
            {
                // The test command is disposed on every path, so it leaves nothing open on the
                // connection the caller keeps using.
                using (var testCommand = connection.CreateCommand())
                {
                    testCommand.CommandText = CardPrintingRecordSqlHelper.SELECT_FORMAT;
                    // Declared with the same name, type and non-null rule as the record command's
                    // parameter, so the statement is bound the way the real lookup binds it.
                    var idParam = new SqliteParameter(CardPrintingRecordSqlHelper.ID_PARAMETER, SqliteType.Integer, 10)
                    {
                        IsNullable = false,
                        Value = -1
                    };
                    testCommand.Parameters.Add(idParam);

                    // SchemaOnly asks for column information rather than rows. A table or column
                    // named in the SELECT but absent from an older file makes this call throw, and
                    // that is the case the method detects.
                    using (var reader = testCommand.ExecuteReader(System.Data.CommandBehavior.SchemaOnly))
                    {
                        // Reaching here means the statement was accepted. The reader is disposed
                        // without reading anything.
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception counts as incompatible, not only a missing column. The caller then
                // disposes the connection and the manager stays disabled.
                Log.Debug("卡牌数据库兼容性检查失败，可能缺少客户端新增字段");
                Log.Error(exception);
                return false;
            }
        }

        /// <summary>
        /// 客户端本地化数据库文件的完整路径
        /// 
        /// 动态搜索extra目录中最新创建的本地化数据库文件。
        /// 如果不存在则返回null
        /// </summary>
        private static string ClientLocalizationPath => new System.IO.DirectoryInfo(DirectoryHelper.ExtraDirectory).GetFiles(CLIENT_LOCALIZATION_WILD).OrderByDescending(f => f.CreationTime).FirstOrDefault()?.FullName;

        #endregion

        #region 静态构造函数

        /// <summary>
        /// 本地化管理器的静态构造函数 - 初始化所有数据库连接
        /// 
        /// 负责：
        /// 1. 搜索数据库文件位置
        /// 2. 打开所有数据库连接
        /// 3. 创建所有SQL命令及其参数
        /// 4. 验证卡牌数据库兼容性
        /// 
        /// 任何数据库操作失败都会被捕获，程序继续以禁用状态运行。
        /// </summary>
        static LocalizationManager()
        {
            // Everything below runs once, on first access to any member. If anything throws,
            // EnableFlag stays false, and members assigned before the throw keep their values;
            // the connections among them are closed.
            try
            {
                Log.Debug("初始化本地化管理器");
                // Each path property scans the directory again on every read, so both are read
                // once into locals. A missing extra directory makes GetFiles throw, which lands in
                // the catch.
                string cardDbPath = CardDbPath;
                string clientLocalizationPath = ClientLocalizationPath;

                // 检查数据库文件是否都找到了
                if (string.IsNullOrEmpty(cardDbPath) || string.IsNullOrEmpty(clientLocalizationPath))
                {
                    Log.Debug("未找到卡牌数据库或客户端本地化文件");
                    // Returning here leaves every field null and EnableFlag false, with nothing
                    // opened.
                    return;
                }

                Log.Debug($"卡牌数据库路径: {cardDbPath}");
                Log.Debug($"客户端本地化文件路径: {clientLocalizationPath}");

                // 构建数据库连接字符串
                string cardDbConnectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = cardDbPath,
                    Cache = SqliteCacheMode.Private,    // 私有缓存
                    Mode = SqliteOpenMode.ReadOnly,     // 只读模式，不需要写权限
                    Pooling = false                     // 禁用连接池
                }.ToString();

                // Uses the same settings as the card string. Because pooling is off, Dispose
                // closes the file rather than keeping it in a pool.
                string localizationDbConnectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = clientLocalizationPath,
                    Cache = SqliteCacheMode.Private,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                }.ToString();

                // 打开GRE卡牌数据库
                _greDbConnection = new SqliteConnection(cardDbConnectionString);
                _greDbConnection.Open();

                // 验证数据库兼容性
                if (!ValidateCardDatabaseCompatibility(_greDbConnection))
                {
                    // This path returns normally and never reaches the catch, so the connection is
                    // disposed here. Nothing else has been opened yet.
                    _greDbConnection.Dispose();
                    _greDbConnection = null;
                    return;  // 数据库不兼容，禁用初始化
                }

                // 准备获取枚举值的命令
                _dbGetEnumCommand = new SqliteCommand("SELECT LocId FROM Enums WHERE Type = @type AND Value = @value", _greDbConnection);
                // The type parameter is text with size 50 and the value parameter is an integer.
                // Both are non-nullable.
                _dbGetEnumCommand.Parameters.Add(new SqliteParameter("@type", SqliteType.Text, 50) { IsNullable = false });
                _dbGetEnumCommand.Parameters.Add(new SqliteParameter("@value", SqliteType.Integer, 10) { IsNullable = false });

                // 准备卡牌查询命令（按TitleId）
                _directDbConnection = new SqliteConnection(cardDbConnectionString);
                // A second connection to the same card file, separate from GreDbConnection,
                // carries the three list queries below.
                _directDbConnection.Open();
                // Appends a filter and ordering to the root SELECT, so all three list commands
                // return the same columns and differ only in their WHERE clause.
                _dbCommandCardsByTitleId = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT_ROOT + " WHERE TitleId = @TitleId ORDER BY GrpId", _directDbConnection);
                _dbCommandCardsByTitleId.Parameters.Add(new SqliteParameter("@TitleId", SqliteType.Integer, 10));

                // 准备卡牌查询命令（按ArtId）
                _dbCommandCardsByArtId = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT_ROOT + " WHERE ArtId = @ArtId ORDER BY GrpId", _directDbConnection);
                _dbCommandCardsByArtId.Parameters.Add(new SqliteParameter("@ArtId", SqliteType.Integer, 10));

                // 准备卡牌查询命令（按扩展集编号）
                _dbCommandCardsByExpansionCode = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT_ROOT + " WHERE ExpansionCode = @ExpansionCode ORDER BY GrpId", _directDbConnection);
                // ExpansionCode is bound as text, unlike the integer TitleId and ArtId.
                _dbCommandCardsByExpansionCode.Parameters.Add(new SqliteParameter("@ExpansionCode", SqliteType.Text, 10));

                // 准备按ID查询卡牌记录的命令
                _cardsDbConnection = new SqliteConnection(cardDbConnectionString);
                // A third connection to the card file, used only by the single-record lookup by
                // id.
                _cardsDbConnection.Open();
                _dbRecordCommand = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT, _cardsDbConnection);
                _dbRecordCommand.Parameters.Add(new SqliteParameter(CardPrintingRecordSqlHelper.ID_PARAMETER, SqliteType.Integer, 10) { IsNullable = false });

                // 打开客户端本地化数据库
                _clientLocalizationConnection = new SqliteConnection(localizationDbConnectionString);
                // Opened last. If this Open throws, the catch disposes the three card connections
                // already open.
                _clientLocalizationConnection.Open();

                // 所有数据库都成功初始化，启用本地化管理器
                if (
                    _greDbConnection != null
                    && _dbGetEnumCommand != null
                    && _directDbConnection != null
                    && _dbCommandCardsByTitleId != null
                    && _dbCommandCardsByArtId != null
                    && _dbCommandCardsByExpansionCode != null
                    && _cardsDbConnection != null
                    && _dbRecordCommand != null
                    && _clientLocalizationConnection != null
                )
                {
                    // This is the only assignment of true. Every earlier return or exception
                    // leaves the flag false.
                    _enableFlag = true;
                    Log.Debug("本地化管理器初始化成功");
                    return;
                }

                Log.Debug("本地化管理器初始化失败：部分连接或命令为空");
            }
            catch (Exception exception)
            {
                // The null-conditional calls skip connections that were never created. Disposing a
                // created but unopened connection is harmless.
                _enableFlag = false;
                _greDbConnection?.Dispose();
                _directDbConnection?.Dispose();
                _cardsDbConnection?.Dispose();
                _clientLocalizationConnection?.Dispose();
                Log.Error(exception);
                Log.Debug("本地化管理器初始化失败");
            }
        }

        #endregion

        #region 数据库连接和命令交换方法

        /// <summary>
        /// 交换GRE卡牌数据库的主连接和备份连接
        /// 
        /// 传入的连接若是本管理器的连接，则换回之前保存的连接；
        /// 否则保存传入的连接，并换成本管理器的连接。
        /// </summary>
        /// <param name="connection">要交换的连接引用</param>
        public static void SwapGreDbConnection(ref SqliteConnection connection)
        {
            // This is a reference comparison. Example: the game's connection G is passed first,
            // saved, and replaced by ours. Passing ours back then returns G and clears the backup.
            if (connection == _greDbConnection)
            {
                connection = _oldGreDbConnection;
                // Clearing the backup means the next call with a foreign reference starts a new
                // exchange.
                _oldGreDbConnection = null;
                return;
            }

            // Two calls in a row with foreign references overwrite the first saved one, so calls
            // must alternate for the original to come back.
            _oldGreDbConnection = connection;
            connection = _greDbConnection;
        }

        /// <summary>
        /// 交换枚举值查询命令对象
        /// </summary>
        public static void SwapGreDbEnumCommand(ref SqliteCommand command)
        {
            // The same toggle applies to the enum command. If initialization failed, the field is
            // null: a null argument then matches and returns the backup, and a non-null one is
            // saved and replaced by null.
            if (command == _dbGetEnumCommand)
            {
                command = _oldDbGetEnumCommand;
                _oldDbGetEnumCommand = null;
                return;
            }

            _oldDbGetEnumCommand = command;
            command = _dbGetEnumCommand;
        }

        /// <summary>
        /// 交换直接查询卡牌数据库的连接
        /// </summary>
        public static void SwapDirectDbConnection(ref SqliteConnection connection)
        {
            // The same toggle applies to the connection used by the three list queries.
            if (connection == _directDbConnection)
            {
                connection = _oldDirectDbConnection;
                _oldDirectDbConnection = null;
                return;
            }

            _oldDirectDbConnection = connection;
            connection = _directDbConnection;
        }

        /// <summary>
        /// 交换按TitleId查询卡牌的命令对象
        /// </summary>
        public static void SwapDbCommandCardsByTitleId(ref SqliteCommand command)
        {
            // The same toggle applies to the TitleId command. The result only works with the
            // connection swapped in by SwapDirectDbConnection, since that is the connection the
            // command was created on.
            if (command == _dbCommandCardsByTitleId)
            {
                command = _oldDbCommandCardsByTitleId;
                _oldDbCommandCardsByTitleId = null;
                return;
            }

            _oldDbCommandCardsByTitleId = command;
            command = _dbCommandCardsByTitleId;
        }

        /// <summary>
        /// 交换按ArtId查询卡牌的命令对象
        /// </summary>
        public static void SwapDbCommandCardsByArtId(ref SqliteCommand command)
        {
            // The same toggle applies to the ArtId command, which is also bound to the direct
            // connection.
            if (command == _dbCommandCardsByArtId)
            {
                command = _oldDbCommandCardsByArtId;
                _oldDbCommandCardsByArtId = null;
                return;
            }

            _oldDbCommandCardsByArtId = command;
            command = _dbCommandCardsByArtId;
        }

        /// <summary>
        /// 交换按扩展集编号查询卡牌的命令对象
        /// </summary>
        public static void SwapDbCommandCardsByExpansionCode(ref SqliteCommand command)
        {
            // The same toggle applies to the ExpansionCode command, which is also bound to the
            // direct connection.
            if (command == _dbCommandCardsByExpansionCode)
            {
                command = _oldDbCommandCardsByExpansionCode;
                _oldDbCommandCardsByExpansionCode = null;
                return;
            }

            _oldDbCommandCardsByExpansionCode = command;
            command = _dbCommandCardsByExpansionCode;
        }

        /// <summary>
        /// 交换卡牌数据库连接
        /// </summary>
        public static void SwapCardsDbConnection(ref SqliteConnection connection)
        {
            // The same toggle applies to the connection used by the record lookup.
            if (connection == _cardsDbConnection)
            {
                connection = _oldCardsDbConnection;
                _oldCardsDbConnection = null;
                return;
            }

            _oldCardsDbConnection = connection;
            connection = _cardsDbConnection;
        }

        /// <summary>
        /// 交换卡牌记录查询命令对象
        /// </summary>
        public static void SwapCardsDbRecordCommand(ref SqliteCommand command)
        {
            // The same toggle applies to the record command, which is bound to CardsDbConnection,
            // not to the connection the caller passed in.
            if (command == _dbRecordCommand)
            {
                command = _oldDbRecordCommand;
                _oldDbRecordCommand = null;
                return;
            }

            _oldDbRecordCommand = command;
            command = _dbRecordCommand;
        }

        /// <summary>
        /// 交换客户端本地化数据库连接
        /// </summary>
        public static void SwapClientLocalizationConnection(ref SqliteConnection connection)
        {
            // The same toggle applies to the localization connection. Its backup is kept separate
            // from the card database backups.
            if (connection == _clientLocalizationConnection)
            {
                connection = _oldClientLocalizationConnection;
                _oldClientLocalizationConnection = null;
                return;
            }

            // The foreign reference is only saved, never disposed, so it stays open and usable
            // once it is swapped back.
            _oldClientLocalizationConnection = connection;
            connection = _clientLocalizationConnection;
        }

        #endregion
    }
}
