/*
 * Provides a currency converter dialog for an Excel add-in. It converts an amount between two
 * currencies through a shared table of rates in CNY and can write the result into the worksheet.
 * The table starts with built-in values. A background refresh when the dialog opens, or the
 * refresh button, downloads CNY-based rates from the first public endpoint that answers and
 * rewrites the table. Every conversion goes through CNY: the amount is multiplied by the source
 * rate and divided by the target rate. The combo-box item order must match the order of the
 * Currencies list, because a SelectedIndex is used directly as an index into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Currencies, the last-update time, the online flag and the source name are all static. A rate
    /// refreshed in one dialog is therefore kept by every later dialog for the life of the process.
    /// The combo boxes only hold strings, and code maps them back to the list by index.
    /// </summary>
    public class ExchangeRateDialog : Form
    {
        // 全球 100+ 货币汇率数据（1 单位 = 对应货币的 CNY 人民币价值）
        // 内置数据仅作为离线回退，可在线更新
        private static readonly List<CurrencyInfo> Currencies = new List<CurrencyInfo>
        {
            new CurrencyInfo { Name = "人民币 China Yuan", Code = "CNY", RateToCNY = 1.00 },
            new CurrencyInfo { Name = "美元 US Dollar", Code = "USD", RateToCNY = 7.25 },
            new CurrencyInfo { Name = "欧元 Euro", Code = "EUR", RateToCNY = 7.85 },
            new CurrencyInfo { Name = "日元 Japanese Yen", Code = "JPY", RateToCNY = 0.048 },
            new CurrencyInfo { Name = "英镑 British Pound", Code = "GBP", RateToCNY = 9.20 },
            new CurrencyInfo { Name = "港元 Hong Kong Dollar", Code = "HKD", RateToCNY = 0.928 },
            new CurrencyInfo { Name = "台币 Taiwan Dollar", Code = "TWD", RateToCNY = 0.228 },
            new CurrencyInfo { Name = "澳元 Australian Dollar", Code = "AUD", RateToCNY = 4.75 },
            new CurrencyInfo { Name = "加元 Canadian Dollar", Code = "CAD", RateToCNY = 5.35 },
            new CurrencyInfo { Name = "瑞士法郎 Swiss Franc", Code = "CHF", RateToCNY = 8.25 },
            new CurrencyInfo { Name = "新加坡元 Singapore Dollar", Code = "SGD", RateToCNY = 5.40 },
            new CurrencyInfo { Name = "韩元 South Korean Won", Code = "KRW", RateToCNY = 0.0054 },
            new CurrencyInfo { Name = "泰铢 Thai Baht", Code = "THB", RateToCNY = 0.205 },
            new CurrencyInfo { Name = "马来西亚林吉特 Malaysian Ringgit", Code = "MYR", RateToCNY = 1.55 },
            new CurrencyInfo { Name = "印度卢比 Indian Rupee", Code = "INR", RateToCNY = 0.087 },
            new CurrencyInfo { Name = "俄罗斯卢布 Russian Ruble", Code = "RUB", RateToCNY = 0.078 },
            new CurrencyInfo { Name = "巴西雷亚尔 Brazilian Real", Code = "BRL", RateToCNY = 1.42 },
            new CurrencyInfo { Name = "南非兰特 South African Rand", Code = "ZAR", RateToCNY = 0.40 },
            new CurrencyInfo { Name = "墨西哥比索 Mexican Peso", Code = "MXN", RateToCNY = 0.42 },
            new CurrencyInfo { Name = "印尼盾 Indonesian Rupiah", Code = "IDR", RateToCNY = 0.00046 },
            new CurrencyInfo { Name = "菲律宾比索 Philippine Peso", Code = "PHP", RateToCNY = 0.128 },
            new CurrencyInfo { Name = "越南盾 Vietnamese Dong", Code = "VND", RateToCNY = 0.00029 },
            new CurrencyInfo { Name = "新西兰元 New Zealand Dollar", Code = "NZD", RateToCNY = 4.42 },
            new CurrencyInfo { Name = "瑞典克朗 Swedish Krona", Code = "SEK", RateToCNY = 0.70 },
            new CurrencyInfo { Name = "挪威克朗 Norwegian Krone", Code = "NOK", RateToCNY = 0.68 },
            new CurrencyInfo { Name = "丹麦克朗 Danish Krone", Code = "DKK", RateToCNY = 1.05 },
            new CurrencyInfo { Name = "波兰兹罗提 Polish Zloty", Code = "PLN", RateToCNY = 1.82 },
            new CurrencyInfo { Name = "土耳其里拉 Turkish Lira", Code = "TRY", RateToCNY = 0.225 },
            new CurrencyInfo { Name = "阿联酋迪拉姆 UAE Dirham", Code = "AED", RateToCNY = 1.975 },
            new CurrencyInfo { Name = "沙特里亚尔 Saudi Riyal", Code = "SAR", RateToCNY = 1.933 },
            new CurrencyInfo { Name = "澳门元 Macau Pataca", Code = "MOP", RateToCNY = 0.90 },
            new CurrencyInfo { Name = "蒙古图格里克 Mongolian Tugrik", Code = "MNT", RateToCNY = 0.0021 },
            new CurrencyInfo { Name = "哈萨克斯坦坚戈 Kazakh Tenge", Code = "KZT", RateToCNY = 0.0158 },
            new CurrencyInfo { Name = "乌兹别克斯坦苏姆 Uzbek Som", Code = "UZS", RateToCNY = 0.00059 },
            new CurrencyInfo { Name = "巴基斯坦卢比 Pakistani Rupee", Code = "PKR", RateToCNY = 0.0258 },
            new CurrencyInfo { Name = "孟加拉国塔卡 Bangladeshi Taka", Code = "BDT", RateToCNY = 0.066 },
            new CurrencyInfo { Name = "斯里兰卡卢比 Sri Lankan Rupee", Code = "LKR", RateToCNY = 0.0228 },
            new CurrencyInfo { Name = "尼泊尔卢比 Nepalese Rupee", Code = "NPR", RateToCNY = 0.0545 },
            new CurrencyInfo { Name = "柬埔寨瑞尔 Cambodian Riel", Code = "KHR", RateToCNY = 0.00175 },
            new CurrencyInfo { Name = "老挝基普 Lao Kip", Code = "LAK", RateToCNY = 0.000345 },
            new CurrencyInfo { Name = "缅甸元 Myanmar Kyat", Code = "MMK", RateToCNY = 0.00345 },
            new CurrencyInfo { Name = "文莱元 Brunei Dollar", Code = "BND", RateToCNY = 5.40 },
            new CurrencyInfo { Name = "东帝汶美元 Timor-Leste USD", Code = "TLS", RateToCNY = 7.25 },
            new CurrencyInfo { Name = "冰岛克朗 Icelandic Krona", Code = "ISK", RateToCNY = 0.0525 },
            new CurrencyInfo { Name = "匈牙利福林 Hungarian Forint", Code = "HUF", RateToCNY = 0.0203 },
            new CurrencyInfo { Name = "捷克克朗 Czech Koruna", Code = "CZK", RateToCNY = 0.318 },
            new CurrencyInfo { Name = "斯洛伐克克朗 Slovak Koruna", Code = "SKK", RateToCNY = 0.26 },
            new CurrencyInfo { Name = "罗马尼亚列伊 Romanian Leu", Code = "RON", RateToCNY = 1.58 },
            new CurrencyInfo { Name = "保加利亚列弗 Bulgarian Lev", Code = "BGN", RateToCNY = 4.01 },
            new CurrencyInfo { Name = "克罗地亚库纳 Croatian Kuna", Code = "HRK", RateToCNY = 1.04 },
            new CurrencyInfo { Name = "塞尔维亚第纳尔 Serbian Dinar", Code = "RSD", RateToCNY = 0.067 },
            new CurrencyInfo { Name = "乌克兰格里夫纳 Ukrainian Hryvnia", Code = "UAH", RateToCNY = 0.178 },
            new CurrencyInfo { Name = "白俄罗斯卢布 Belarusian Ruble", Code = "BYN", RateToCNY = 2.13 },
            new CurrencyInfo { Name = "摩尔多瓦列伊 Moldovan Leu", Code = "MDL", RateToCNY = 0.395 },
            new CurrencyInfo { Name = "阿尔巴尼亚列克 Albanian Lek", Code = "ALL", RateToCNY = 0.0705 },
            new CurrencyInfo { Name = "北马其顿第纳尔 Macedonian Denar", Code = "MKD", RateToCNY = 0.128 },
            new CurrencyInfo { Name = "波斯尼亚马克 Bosnia Mark", Code = "BAM", RateToCNY = 4.02 },
            new CurrencyInfo { Name = "格鲁吉亚拉里 Georgian Lari", Code = "GEL", RateToCNY = 2.68 },
            new CurrencyInfo { Name = "亚美尼亚德拉姆 Armenian Dram", Code = "AMD", RateToCNY = 0.0188 },
            new CurrencyInfo { Name = "阿塞拜疆马纳特 Azerbaijani Manat", Code = "AZN", RateToCNY = 4.26 },
            new CurrencyInfo { Name = "阿根廷比索 Argentine Peso", Code = "ARS", RateToCNY = 0.0076 },
            new CurrencyInfo { Name = "智利比索 Chilean Peso", Code = "CLP", RateToCNY = 0.00780 },
            new CurrencyInfo { Name = "哥伦比亚比索 Colombian Peso", Code = "COP", RateToCNY = 0.00178 },
            new CurrencyInfo { Name = "秘鲁索尔 Peruvian Sol", Code = "PEN", RateToCNY = 1.88 },
            new CurrencyInfo { Name = "委内瑞拉玻利瓦尔 Venezuelan Bolivar", Code = "VES", RateToCNY = 0.00021 },
            new CurrencyInfo { Name = "乌拉圭比索 Uruguayan Peso", Code = "UYU", RateToCNY = 0.182 },
            new CurrencyInfo { Name = "巴拉圭瓜拉尼 Paraguayan Guarani", Code = "PYG", RateToCNY = 0.00098 },
            new CurrencyInfo { Name = "玻利维亚诺 Bolivian Boliviano", Code = "BOB", RateToCNY = 1.05 },
            new CurrencyInfo { Name = "厄瓜多尔美元 Ecuadorian USD", Code = "ECS", RateToCNY = 7.25 },
            new CurrencyInfo { Name = "哥斯达黎加科朗 Costa Rican Colon", Code = "CRC", RateToCNY = 0.0135 },
            new CurrencyInfo { Name = "巴拿马巴波亚 Panamanian Balboa", Code = "PAB", RateToCNY = 7.25 },
            new CurrencyInfo { Name = "危地马拉格查尔 Guatemalan Quetzal", Code = "GTQ", RateToCNY = 0.94 },
            new CurrencyInfo { Name = "洪都拉斯伦皮拉 Honduran Lempira", Code = "HNL", RateToCNY = 0.293 },
            new CurrencyInfo { Name = "尼加拉瓜科多巴 Nicaraguan Cordoba", Code = "NIO", RateToCNY = 0.199 },
            new CurrencyInfo { Name = "萨尔瓦多科朗 Salvadoran Colon", Code = "SVC", RateToCNY = 0.826 },
            new CurrencyInfo { Name = "多米尼加比索 Dominican Peso", Code = "DOP", RateToCNY = 0.142 },
            new CurrencyInfo { Name = "牙买加元 Jamaican Dollar", Code = "JMD", RateToCNY = 0.0465 },
            new CurrencyInfo { Name = "特立尼达元 Trinidad Dollar", Code = "TTD", RateToCNY = 1.07 },
            new CurrencyInfo { Name = "巴巴多斯元 Barbados Dollar", Code = "BBD", RateToCNY = 3.625 },
            new CurrencyInfo { Name = "巴哈马元 Bahamian Dollar", Code = "BSD", RateToCNY = 7.25 },
            new CurrencyInfo { Name = "伯利兹元 Belize Dollar", Code = "BZD", RateToCNY = 3.38 },
            new CurrencyInfo { Name = "埃及镑 Egyptian Pound", Code = "EGP", RateToCNY = 0.149 },
            new CurrencyInfo { Name = "尼日利亚奈拉 Nigerian Naira", Code = "NGN", RateToCNY = 0.0089 },
            new CurrencyInfo { Name = "肯尼亚先令 Kenyan Shilling", Code = "KES", RateToCNY = 0.0528 },
            new CurrencyInfo { Name = "摩洛哥迪拉姆 Moroccan Dirham", Code = "MAD", RateToCNY = 0.702 },
            new CurrencyInfo { Name = "突尼斯第纳尔 Tunisian Dinar", Code = "TND", RateToCNY = 2.32 },
            new CurrencyInfo { Name = "阿尔及利亚第纳尔 Algerian Dinar", Code = "DZD", RateToCNY = 0.0538 },
            new CurrencyInfo { Name = "加纳塞地 Ghanaian Cedi", Code = "GHS", RateToCNY = 0.58 },
            new CurrencyInfo { Name = "埃塞俄比亚比尔 Ethiopian Birr", Code = "ETB", RateToCNY = 0.132 },
            new CurrencyInfo { Name = "坦桑尼亚先令 Tanzanian Shilling", Code = "TZS", RateToCNY = 0.0028 },
            new CurrencyInfo { Name = "乌干达先令 Ugandan Shilling", Code = "UGX", RateToCNY = 0.0019 },
            new CurrencyInfo { Name = "赞比亚克瓦查 Zambian Kwacha", Code = "ZMW", RateToCNY = 0.385 },
            new CurrencyInfo { Name = "津巴布韦元 Zimbabwe Dollar", Code = "ZWL", RateToCNY = 0.0225 },
            new CurrencyInfo { Name = "安哥拉宽扎 Angolan Kwanza", Code = "AOA", RateToCNY = 0.0071 },
            new CurrencyInfo { Name = "科特迪瓦法郎 CFA Franc BCEAO", Code = "XOF", RateToCNY = 0.012 },
            new CurrencyInfo { Name = "中非法郎 CFA Franc BEAC", Code = "XAF", RateToCNY = 0.012 },
            new CurrencyInfo { Name = "毛里求斯卢比 Mauritian Rupee", Code = "MUR", RateToCNY = 0.158 },
            new CurrencyInfo { Name = "佛得角埃斯库多 Cape Verde Escudo", Code = "CVE", RateToCNY = 0.0715 },
            new CurrencyInfo { Name = "塞舌尔卢比 Seychelles Rupee", Code = "SCR", RateToCNY = 0.485 },
            new CurrencyInfo { Name = "以色列新谢克尔 Israeli Shekel", Code = "ILS", RateToCNY = 1.95 },
            new CurrencyInfo { Name = "卡塔尔里亚尔 Qatari Riyal", Code = "QAR", RateToCNY = 1.992 },
            new CurrencyInfo { Name = "科威特第纳尔 Kuwaiti Dinar", Code = "KWD", RateToCNY = 23.50 },
            new CurrencyInfo { Name = "巴林第纳尔 Bahraini Dinar", Code = "BHD", RateToCNY = 19.22 },
            new CurrencyInfo { Name = "阿曼里亚尔 Omani Rial", Code = "OMR", RateToCNY = 18.83 },
            new CurrencyInfo { Name = "约旦第纳尔 Jordanian Dinar", Code = "JOD", RateToCNY = 10.21 },
            new CurrencyInfo { Name = "黎巴嫩镑 Lebanese Pound", Code = "LBP", RateToCNY = 0.00048 },
            new CurrencyInfo { Name = "叙利亚镑 Syrian Pound", Code = "SYP", RateToCNY = 0.00278 },
            new CurrencyInfo { Name = "伊拉克第纳尔 Iraqi Dinar", Code = "IQD", RateToCNY = 0.00555 },
            new CurrencyInfo { Name = "伊朗里亚尔 Iranian Rial", Code = "IRR", RateToCNY = 0.000172 },
            new CurrencyInfo { Name = "阿富汗尼 Afghan Afghani", Code = "AFN", RateToCNY = 0.102 },
            new CurrencyInfo { Name = "也门里亚尔 Yemeni Rial", Code = "YER", RateToCNY = 0.029 },
        };

        /// <summary>
        /// Excel application handed in by the caller; it is only used to read the current Selection
        /// when writing results.
        /// </summary>
        private readonly Excel.Application _excelApp;

        /// <summary>
        /// Source-currency box. It is editable, so its Text can differ from its selected item until
        /// SyncFromSelection matches the text back to an index.
        /// </summary>
        private ComboBox _cmbFrom;
        /// <summary>
        /// Target-currency box, with the same editable behaviour as _cmbFrom; SyncToSelection
        /// resolves its text.
        /// </summary>
        private ComboBox _cmbTo;
        private Button _btnSwap;
        /// <summary>
        /// Amount input. It is parsed with double.Parse in DoConvert and WriteResultToExcel, so
        /// text that does not parse ends in their catch blocks.
        /// </summary>
        private TextBox _txtAmount;
        private Button _btnConvert;
        private Button _btnRefreshRate;
        /// <summary>
        /// The three labels under the headers show source amount, rate and target amount.
        /// WriteResultToExcel uses _lblResultTo being empty as the sign that no valid result
        /// exists.
        /// </summary>
        private Label _lblResultFrom;
        private Label _lblResultRate;
        private Label _lblResultTo;
        /// <summary>
        /// Status line filled by UpdateStatusLabel or by the background refresh while it runs.
        /// </summary>
        private Label _lblUpdateTime;

        /// <summary>
        /// DateTime.MinValue means no online update has succeeded in this process;
        /// UpdateStatusLabel checks for it.
        /// </summary>
        private static DateTime _lastUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Together with _lastUpdateTime, this decides in the constructor whether a new background
        /// refresh is started.
        /// </summary>
        private static bool _ratesUpdatedOnline = false;
        /// <summary>
        /// Display name of the endpoint that supplied the current rates; an empty value makes
        /// UpdateStatusLabel show a generic source name.
        /// </summary>
        private static string _rateSource = "";
        
        // 在线更新状态
        private static bool _tlsConfigured = false;

        public ExchangeRateDialog(Excel.Application excelApp)
        {
            // Controls must exist before the auto-complete and item setup that follow. Items must
            // be filled before any SelectedIndex is set, or FindIndex results could not be
            // selected.
            _excelApp = excelApp;
            InitializeComponent();
            SetupAutoComplete();
            // Fills both boxes in Currencies order, which keeps a SelectedIndex equal to the list
            // index.
            PopulateCurrencies();
            
            // 默认：美元 → 人民币
            _cmbFrom.SelectedIndex = Currencies.FindIndex(c => c.Code == "USD");
            // Each SelectedIndex assignment raises SelectedIndexChanged and so runs DoConvert; the
            // first run sees _cmbTo still unselected and returns early.
            _cmbTo.SelectedIndex = Currencies.FindIndex(c => c.Code == "CNY");
            
            // InitializeComponent already set the same text, so TextChanged may not fire here; the
            // explicit DoConvert below makes sure the first result is shown.
            _txtAmount.Text = "100";
            UpdateStatusLabel();
            DoConvert();

            // 自动刷新最新汇率（后台执行，不阻塞窗口）
            if (!_ratesUpdatedOnline || _lastUpdateTime.Date != DateTime.Today)
            {
                // The refresh runs on a thread-pool thread, so the dialog appears at once with the
                // built-in or previously downloaded rates. It is queued only if no online update
                // has happened yet or the last one was on an earlier day.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => AutoRefreshRates());
            }
        }

        /// <summary>
        /// 后台自动更新汇率，用户打开窗口时立即显示内置汇率，后台静默拉取最新数据
        /// </summary>
        private void AutoRefreshRates()
        {
            // Runs off the UI thread. Every control change goes through SafeInvoke. The static
            // rate data is written directly from this thread.
            try
            {
                // Disables the refresh button so a manual refresh cannot start while this download
                // is in progress.
                SafeInvoke(() =>
                {
                    _btnRefreshRate.Enabled = false;
                    _btnRefreshRate.Text = "更新中...";
                    _lblUpdateTime.Text = "正在自动获取最新国际换汇牌价...";
                });

                // Tries each endpoint in turn and returns null if none gives usable JSON; source
                // receives the display name of the endpoint that succeeded.
                string json = DownloadRatesJson(out string source);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Rewrites RateToCNY inside the shared Currencies list. The count it returns
                    // is not checked on this path.
                    ParseAndUpdateRates(json);
                    _lastUpdateTime = DateTime.Now;
                    _ratesUpdatedOnline = true;
                    _rateSource = source;

                    // The status label and result are recalculated on the UI thread so the new
                    // rates show up without user action.
                    SafeInvoke(() =>
                    {
                        UpdateStatusLabel();
                        DoConvert();
                        _btnRefreshRate.Enabled = true;
                        _btnRefreshRate.Text = "更新汇率";
                    });
                }
                else
                {
                    // Failure path: the status text goes back to the built-in-rate message, or to
                    // the earlier online result if there was one. The button is enabled again.
                    SafeInvoke(() =>
                    {
                        UpdateStatusLabel();
                        _btnRefreshRate.Enabled = true;
                        _btnRefreshRate.Text = "更新汇率";
                    });
                }
            }
            catch
            {
                // Any exception restores the button and status, so the dialog never stays in the
                // "updating" state.
                SafeInvoke(() =>
                {
                    UpdateStatusLabel();
                    _btnRefreshRate.Enabled = true;
                    _btnRefreshRate.Text = "更新汇率";
                });
            }
        }

        /// <summary>
        /// 安全地在 UI 线程执行操作（避免窗口已关闭时抛异常）
        /// </summary>
        private void SafeInvoke(Action action)
        {
            // Invoke blocks the worker thread until the action has run on the UI thread. Any
            // exception, including one from a form closed meanwhile, is swallowed.
            try
            {
                // A disposed form, or one whose handle does not exist yet, cannot marshal calls,
                // so the action is dropped and not run.
                if (IsDisposed || !IsHandleCreated) return;
                Invoke(action);
            }
            catch { }
        }

        /// <summary>
        /// 确保启用现代 TLS 协议（Excel 插件环境下尤其关键）
        /// </summary>
        private static void EnsureTls()
        {
            // The static flag makes the protocol setup run once per process, even if the
            // assignment below threw.
            if (_tlsConfigured) return;
            try
            {
                // OR-ing adds these protocol flags to whatever the process already allows and
                // removes none of them. The setting is process-wide, so it also affects other
                // ServicePointManager-based requests in the same Excel process.
                ServicePointManager.SecurityProtocol |=
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch { }
            _tlsConfigured = true;
        }

        /// <summary>
        /// 尝试从指定 URL 下载 JSON
        /// </summary>
        private static string TryDownload(string url)
        {
            // WebClientEx is used with a Timeout of 8000 set on it. Network and HTTP errors come
            // out of DownloadString as exceptions, which DownloadRatesJson catches before moving
            // to the next endpoint.
            using (var client = new WebClientEx { Timeout = 8000 })
            {
                // Decodes the response as UTF-8 whatever charset the server declares.
                client.Encoding = Encoding.UTF8;
                // 简易 UA，避免被某些服务器拒绝
                client.Headers.Add("User-Agent", "Mozilla/5.0 (ExcelAddin)");
                // Returns the raw response body with no parsing; IsValidRatesJson decides whether
                // it is usable.
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// 校验返回的是不是合法的 JSON 包含 rates 字段
        /// </summary>
        private static bool IsValidRatesJson(string json)
        {
            // The checks are plain substring tests, not a JSON parse. Example:
            // {"result":"error","rates":{}} contains "rates" but is rejected by the "result"
            // check.
            if (string.IsNullOrWhiteSpace(json)) return false;
            if (!json.Contains("\"rates\"")) return false;
            // 一些接口即使返回 success=false 也会带 "rates" 空对象，需要严格判断
            string compact = json.Replace(" ", "");
            if (compact.Contains("\"success\":false")) return false;
            if (compact.Contains("\"result\":\"error\"")) return false;
            // Passing here does not promise that the rates object holds numbers;
            // ParseAndUpdateRates can still find nothing and return 0.
            return true;
        }

        /// <summary>
        /// 依次尝试多个免费的汇率 API，失败则换下一个，最终返回第一个可用的 JSON
        /// </summary>
        private string DownloadRatesJson(out string source)
        {
            // Set before anything else so source is empty on the null-return path.
            source = "";
            // Must happen before the first HTTPS request, which is why it is at the start of this
            // method.
            EnsureTls();

            // 基准货币统一为 CNY（key = 货币代码，value = 1 CNY 能买到多少外币）
            // 后续 ParseAndUpdateRates 会按 "本币 → CNY" 的比例重新归一化
            string[] urls =
            {
                // Exchangerate-API v6（无需 Key）
                "https://open.er-api.com/v6/latest/CNY",
                // Frankfurter（欧洲央行数据）
                "https://api.frankfurter.app/latest?from=CNY"
            };

            // Parallel to urls: names[i] labels the response taken from urls[i], so both arrays
            // must keep the same length and order.
            string[] names =
            {
                "open.er-api.com（Exchangerate-API）",
                "frankfurter.app（欧洲央行 ECB）"
            };

            // Stops at the first endpoint whose body passes IsValidRatesJson. Later endpoints are
            // only tried after an exception or an invalid body, so with two failures the wait can
            // be two full timeouts.
            for (int i = 0; i < urls.Length; i++)
            {
                try
                {
                    string json = TryDownload(urls[i]);
                    if (IsValidRatesJson(json))
                    {
                        source = names[i];
                        return json;
                    }
                }
                catch { }
            }

            // Null means every endpoint failed. Callers test with IsNullOrWhiteSpace, which covers
            // this case.
            return null;
        }

        /// <summary>
        /// 初始化控件
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "汇率查询";
            this.ClientSize = new Size(680, 400);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;

            int y = 10;

            // 标题说明
            var lblTitle = new Label
            {
                Text = "货币汇率换算：支持全球 100 余种货币汇率查询与换算，汇率每日自动更新。",
                Location = new Point(15, y),
                Size = new Size(650, 30),
                ForeColor = Color.FromArgb(80, 80, 80),
                TextAlign = ContentAlignment.MiddleLeft
            };
            this.Controls.Add(lblTitle);
            y += 42;

            // 源货币选择
            _cmbFrom = new ComboBox
            {
                Location = new Point(15, y),
                Size = new Size(250, 26),
                DropDownStyle = ComboBoxStyle.DropDown,
                Font = new Font("Microsoft YaHei UI", 9F),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
            };
            _cmbFrom.SelectedIndexChanged += (s, e) => DoConvert();
            // 允许用户直接输入货币代码或部分名称进行搜索
            _cmbFrom.Leave += (s, e) => SyncFromSelection();
            this.Controls.Add(_cmbFrom);

            // 互换按钮
            _btnSwap = new Button
            {
                Text = "⇄ 互换",
                Location = new Point(272, y),
                Size = new Size(70, 26),
                BackColor = Color.FromArgb(255, 140, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            _btnSwap.FlatAppearance.BorderSize = 0;
            _btnSwap.Click += (s, e) => SwapCurrencies();
            _btnSwap.Height = _cmbFrom.Height;
            _btnSwap.Top = _cmbFrom.Top;
            this.Controls.Add(_btnSwap);

            // 目标货币选择
            _cmbTo = new ComboBox
            {
                Location = new Point(350, y),
                Size = new Size(250, 26),
                DropDownStyle = ComboBoxStyle.DropDown,
                Font = new Font("Microsoft YaHei UI", 9F),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
            };
            _cmbTo.SelectedIndexChanged += (s, e) => DoConvert();
            _cmbTo.Leave += (s, e) => SyncToSelection();
            this.Controls.Add(_cmbTo);
            y += 42;

            // 数额 + 转换按钮行
            var lblAmount = new Label
            {
                Text = "数额：",
                Location = new Point(15, y + 5),
                AutoSize = true,
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            this.Controls.Add(lblAmount);

            _txtAmount = new TextBox
            {
                Location = new Point(65, y + 2),
                Size = new Size(180, 26),
                Text = "100",
                TextAlign = HorizontalAlignment.Center
            };
            _txtAmount.KeyPress += (s, e) =>
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.')
                    e.Handled = true;
                // 只允许一个小数点
                if (e.KeyChar == '.' && (s as TextBox).Text.Contains('.'))
                    e.Handled = true;
            };
            _txtAmount.TextChanged += (s, e) => DoConvert();
            this.Controls.Add(_txtAmount);

            _btnConvert = new Button
            {
                Text = "汇率转换",
                Location = new Point(255, y + 2),
                Size = new Size(100, 26),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            _btnConvert.FlatAppearance.BorderSize = 0;
            _btnConvert.Click += (s, e) => DoConvert();
            _btnConvert.Height = _txtAmount.Height;
            _btnConvert.Top = _txtAmount.Top;
            this.Controls.Add(_btnConvert);

            _btnRefreshRate = new Button
            {
                Text = "更新汇率",
                Location = new Point(365, y + 2),
                Size = new Size(100, 26),
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            _btnRefreshRate.FlatAppearance.BorderSize = 0;
            _btnRefreshRate.Click += (s, e) => RefreshRatesOnline();
            _btnRefreshRate.Height = _txtAmount.Height;
            _btnRefreshRate.Top = _txtAmount.Top;
            this.Controls.Add(_btnRefreshRate);

            // 写入单元格按钮
            var btnWrite = new Button
            {
                Text = "写入到选中单元格",
                Location = new Point(475, y + 2),
                Size = new Size(140, 26),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            btnWrite.FlatAppearance.BorderSize = 0;
            btnWrite.Click += (s, e) => WriteResultToExcel();
            btnWrite.Height = _txtAmount.Height;
            btnWrite.Top = _txtAmount.Top;
            this.Controls.Add(btnWrite);
            y += 55;

            // 结果区（绿色标题）
            var pnlResultTitle = new Panel
            {
                Location = new Point(15, y),
                Size = new Size(650, 38),
                BackColor = Color.FromArgb(192, 215, 172)
            };
            this.Controls.Add(pnlResultTitle);

            var lblResultTitle = new Label
            {
                Text = "按当前汇率兑换结果",
                Location = new Point(0, 0),
                Size = new Size(650, 38),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 60, 30)
            };
            pnlResultTitle.Controls.Add(lblResultTitle);
            y += 38;

            // 结果数据行（带表头）
            var pnlResultHeaders = new Panel
            {
                Location = new Point(15, y),
                Size = new Size(650, 34),
                BackColor = Color.FromArgb(240, 245, 235)
            };
            this.Controls.Add(pnlResultHeaders);

            AddResultCell(pnlResultHeaders, 0, "源货币", true);
            AddResultCell(pnlResultHeaders, 1, "当前汇率", true);
            AddResultCell(pnlResultHeaders, 2, "目标货币", true);
            y += 34;

            var pnlResultValues = new Panel
            {
                Location = new Point(15, y),
                Size = new Size(650, 44),
                BackColor = Color.White
            };
            this.Controls.Add(pnlResultValues);

            _lblResultFrom = AddResultCell(pnlResultValues, 0, "", false);
            _lblResultRate = AddResultCell(pnlResultValues, 1, "", false);
            _lblResultTo = AddResultCell(pnlResultValues, 2, "", false);
            y += 54;

            // 更新时间
            _lblUpdateTime = new Label
            {
                Text = "",
                Location = new Point(15, y),
                Size = new Size(650, 22),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            this.Controls.Add(_lblUpdateTime);
            y += 26;

            // 提示
            var lblTip = new Label
            {
                Text = "提示：下拉框可直接输入货币代码或中文快速搜索（支持自动补全）。点击「更新汇率」可获取最新国际换汇牌价。",
                Location = new Point(15, y),
                Size = new Size(650, 30),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            this.Controls.Add(lblTip);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Places cell colIndex at x = colIndex × 216, so columns 0, 1 and 2 start at 0, 216 and
        /// 432 and together span 648 of the 650-pixel panel. The label takes the parent panel's
        /// height, so it must be called after the panel's Size is set. It returns the label so the
        /// value row can keep references for DoConvert.
        /// </summary>
        private Label AddResultCell(Panel parent, int colIndex, string text, bool isHeader)
        {
            int colWidth = 216;
            var lbl = new Label
            {
                Text = text,
                Location = new Point(colIndex * colWidth, 0),
                Size = new Size(colWidth, parent.Height),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = isHeader
                    ? new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
                    : new Font("Microsoft YaHei UI", 11F),
                ForeColor = isHeader ? Color.FromArgb(40, 40, 40) : Color.FromArgb(30, 30, 30),
                BackColor = isHeader ? Color.Transparent : Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// The auto-complete list holds both "CODE  Name" and the bare code for each currency.
        /// Typing "eur" or "EUR" can then suggest a match even though the items only contain the
        /// display text.
        /// </summary>
        private void SetupAutoComplete()
        {
            // 创建自动补全源（货币代码 + 中文名）
            var acSource = new AutoCompleteStringCollection();
            foreach (var c in Currencies)
            {
                acSource.Add(c.DisplayText);
                acSource.Add(c.Code);
            }
            _cmbFrom.AutoCompleteCustomSource = acSource;
            _cmbTo.AutoCompleteCustomSource = acSource;
            // Replaces the ListItems source chosen in InitializeComponent, so this must run after
            // the combo boxes have been created.
            _cmbFrom.AutoCompleteSource = AutoCompleteSource.CustomSource;
            _cmbTo.AutoCompleteSource = AutoCompleteSource.CustomSource;
        }

        private void PopulateCurrencies()
        {
            // Clearing first avoids duplicate entries. Adding in Currencies order is what makes a
            // SelectedIndex usable as a Currencies index.
            _cmbFrom.Items.Clear();
            _cmbTo.Items.Clear();
            foreach (var c in Currencies)
            {
                _cmbFrom.Items.Add(c.DisplayText);
                _cmbTo.Items.Add(c.DisplayText);
            }
        }

        /// <summary>
        /// 同步用户手动输入的文本到下拉框选择
        /// </summary>
        private void SyncFromSelection()
        {
            // Text that matches nothing leaves the current selection unchanged, so unmatched
            // typing silently keeps the previous currency.
            int idx = FindCurrencyIndex(_cmbFrom.Text);
            if (idx >= 0)
                _cmbFrom.SelectedIndex = idx;
        }

        /// <summary>
        /// Same as SyncFromSelection for the target box. Selecting a different index raises
        /// SelectedIndexChanged and so runs DoConvert again.
        /// </summary>
        private void SyncToSelection()
        {
            int idx = FindCurrencyIndex(_cmbTo.Text);
            if (idx >= 0)
                _cmbTo.SelectedIndex = idx;
        }

        /// <summary>
        /// 根据输入文本（代码或中文名或部分匹配）查找货币索引
        /// </summary>
        private int FindCurrencyIndex(string input)
        {
            // Blank input returns -1, which the Sync methods treat as "leave the selection alone".
            if (string.IsNullOrWhiteSpace(input)) return -1;
            // Matches run in this order: exact code ignoring case, then exact display text, then a
            // substring of Name. Example: "dollar" matches no code or display text, and the first
            // Name containing it is "美元 US Dollar", so USD is chosen over other dollars later in
            // the list.
            input = input.Trim();

            // 精确匹配代码
            int idx = Currencies.FindIndex(c =>
                string.Equals(c.Code, input, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;

            // 精确匹配完整显示文本
            idx = Currencies.FindIndex(c =>
                string.Equals(c.DisplayText, input, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;

            // 部分匹配（输入在名称中）
            idx = Currencies.FindIndex(c =>
                c.Name.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0);
            if (idx >= 0) return idx;

            return -1;
        }

        private void SwapCurrencies()
        {
            // Swaps by index. Each assignment raises SelectedIndexChanged, so DoConvert runs
            // twice, the first time while both boxes briefly hold the same currency.
            int fromIdx = _cmbFrom.SelectedIndex;
            int toIdx = _cmbTo.SelectedIndex;
            _cmbFrom.SelectedIndex = toIdx;
            _cmbTo.SelectedIndex = fromIdx;
        }

        private void UpdateStatusLabel()
        {
            // The online message needs both the flag and a real timestamp; otherwise the
            // built-in-rate hint is shown.
            if (_ratesUpdatedOnline && _lastUpdateTime != DateTime.MinValue)
            {
                string src = string.IsNullOrWhiteSpace(_rateSource) ? "国际换汇牌价" : _rateSource;
                _lblUpdateTime.Text = $"✓ 汇率已更新  ·  上次更新：{_lastUpdateTime:yyyy-MM-dd HH:mm:ss}  ·  数据来源：{src}";
            }
            else
            {
                _lblUpdateTime.Text = "当前使用内置参考汇率，点击「更新汇率」获取最新国际换汇牌价。";
            }
        }

        /// <summary>
        /// 执行汇率换算并刷新结果显示
        /// </summary>
        private void DoConvert()
        {
            // Called from every text, selection and button event, so it handles partial input
            // quietly: any failure clears the three result labels instead of raising an error.
            try
            {
                // 同步用户手动输入
                SyncFromSelection();
                SyncToSelection();

                // If either side has no valid selection, the previous result labels are left as
                // they were.
                if (_cmbFrom.SelectedIndex < 0 || _cmbTo.SelectedIndex < 0)
                    return;

                if (string.IsNullOrWhiteSpace(_txtAmount.Text))
                {
                    _lblResultFrom.Text = "";
                    _lblResultRate.Text = "";
                    _lblResultTo.Text = "";
                    return;
                }

                // The KeyPress filter lets through only digits, control keys and one '.', but
                // pasted text is not filtered. Text such as "." then fails here and the catch
                // clears the results.
                double amount = double.Parse(_txtAmount.Text);

                var fromCurrency = Currencies[_cmbFrom.SelectedIndex];
                var toCurrency = Currencies[_cmbTo.SelectedIndex];

                // 计算：先将源货币换算为人民币，再换算为目标货币
                double amountInCNY = amount * fromCurrency.RateToCNY;
                // Example: 100 USD to CNY gives 100 × 7.25 = 725 CNY, then 725 / 1.00 = 725. The
                // rate below is 7.25 / 1.00 = 7.25.
                double result = amountInCNY / toCurrency.RateToCNY;

                // 汇率比值 = 源货币汇率 / 目标货币汇率
                double rate = fromCurrency.RateToCNY / toCurrency.RateToCNY;

                // 显示格式
                string fromText = $"{amount:F2}  {fromCurrency.Code}";
                // Very large or very small rates use up to eight optional decimals so tiny ratios
                // are not shown as zero. Example: KRW to USD is 0.0054 / 7.25 ≈ 0.000745, shown as
                // "0.00074483". A rate of 7.25 is shown as "7.250000".
                string rateText = rate >= 1000 || rate < 0.001
                    ? rate.ToString("0.########")
                    : rate.ToString("F6");
                // Results of 10000 or more, or below 0.01, use up to six optional decimals; others
                // use four fixed decimals. Example: 725 becomes "725.0000".
                string toText = result >= 10000 || result < 0.01
                    ? result.ToString("0.######")
                    : result.ToString("F4");

                _lblResultFrom.Text = fromText;
                _lblResultRate.Text = rateText;
                _lblResultTo.Text = $"{toText}  {toCurrency.Code}";
            }
            catch
            {
                _lblResultFrom.Text = "";
                _lblResultRate.Text = "";
                _lblResultTo.Text = "";
            }
        }

        /// <summary>
        /// 从在线 API 获取最新汇率并更新内置汇率数据
        /// </summary>
        private void RefreshRatesOnline()
        {
            // Runs on the UI thread, so the dialog does not respond while DownloadRatesJson runs,
            // which can take up to one timeout per endpoint.
            try
            {
                _btnRefreshRate.Enabled = false;
                _btnRefreshRate.Text = "更新中...";
                // Forces the button to repaint with the "updating" text before the blocking
                // download starts.
                _btnRefreshRate.Refresh();

                string json = DownloadRatesJson(out string source);
                if (string.IsNullOrWhiteSpace(json))
                {
                    MessageBox.Show("无法连接到汇率服务器，请检查网络连接后重试。\n\n将继续使用内置参考汇率。", "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A count of 0 means the body passed the substring checks but no known currency
                // code could be read from its rates object.
                int updated = ParseAndUpdateRates(json);
                if (updated == 0)
                {
                    MessageBox.Show("已连接汇率服务器，但未能解析到有效汇率数据。\n\n将继续使用内置参考汇率。", "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Only after a successful parse are the shared static status fields updated, so a
                // failed manual refresh keeps the previous status.
                _lastUpdateTime = DateTime.Now;
                _ratesUpdatedOnline = true;
                _rateSource = source;
                UpdateStatusLabel();
                DoConvert();

                MessageBox.Show($"汇率更新成功！已更新 {updated} 种货币的最新汇率。\n数据来源：{source}", "更新成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新汇率时出错: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block restores the button on every path, including the early returns
                // after the failure messages.
                _btnRefreshRate.Enabled = true;
                _btnRefreshRate.Text = "更新汇率";
            }
        }

        /// <summary>
        /// 解析 API 返回的 JSON，更新 Currencies 列表中的汇率
        /// </summary>
        private int ParseAndUpdateRates(string json)
        {
            // The count includes CNY and entries whose value is zero or negative, even though
            // those leave RateToCNY unchanged. It is only a count of codes found, not of rates
            // changed.
            int count = 0;
            try
            {
                // 使用 System.Web.Extensions 中的 JavaScriptSerializer
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, which
                // is why "rates" is cast to that type. A top-level value that is not an object
                // throws, and the outer catch returns 0.
                var dict = serializer.Deserialize<Dictionary<string, object>>(json);

                if (!dict.TryGetValue("rates", out object ratesObj)) return 0;
                var rates = ratesObj as Dictionary<string, object>;
                if (rates == null) return 0;

                // 对每种货币使用「本币→人民币」语义（RateToCNY = 1 / 外汇牌价）
                // 基准货币 CNY 固定为 1
                foreach (var c in Currencies)
                {
                    // Currencies missing from the response keep their earlier value, so the table
                    // can mix downloaded and built-in rates when an endpoint covers only some
                    // codes.
                    if (!rates.TryGetValue(c.Code, out object rVal)) continue;
                    try
                    {
                        double r = Convert.ToDouble(rVal);
                        if (c.Code == "CNY")
                        {
                            // The base currency is fixed at 1 whatever value the response gives
                            // for it.
                            c.RateToCNY = 1.0;
                        }
                        else if (r > 0)
                        {
                            // 所有 API 都以 CNY 为基准，r = 1 CNY 对应的外币数量
                            // 1 外币 = 1/r CNY
                            c.RateToCNY = 1.0 / r;
                        }
                        count++;
                    }
                    catch { }
                }
            }
            catch { }
            // An exception partway through the loop returns the count reached so far. Rates
            // already written stay changed.
            return count;
        }

        /// <summary>
        /// 将换算结果写入 Excel 选中单元格
        /// </summary>
        private void WriteResultToExcel()
        {
            try
            {
                // The 'as' cast gives null when the selection is not a Range, for example when a
                // chart or shape is selected.
                var selection = _excelApp.Selection as Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show("请先在 Excel 中选择一个起始单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // An empty target label means the last DoConvert failed or the amount was blank.
                if (string.IsNullOrWhiteSpace(_lblResultTo.Text))
                {
                    MessageBox.Show("当前没有可写入的结果，请先输入数额并选择货币。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The typed text is resolved again because focus may still be in a combo box whose
                // Leave handler has not run.
                SyncFromSelection();
                SyncToSelection();

                if (_cmbFrom.SelectedIndex < 0 || _cmbTo.SelectedIndex < 0)
                {
                    MessageBox.Show("请先选择有效的源货币和目标货币。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Only the top-left cell of the selection is used as the anchor, whatever the size
                // of the selection.
                var startCell = (Excel.Range)selection.Cells[1, 1];

                var fromCurrency = Currencies[_cmbFrom.SelectedIndex];
                var toCurrency = Currencies[_cmbTo.SelectedIndex];
                // The values are recalculated from the rates instead of read from the labels, so
                // the sheet receives unrounded doubles, not the formatted strings.
                double amount = double.Parse(_txtAmount.Text);

                double amountInCNY = amount * fromCurrency.RateToCNY;
                double result = amountInCNY / toCurrency.RateToCNY;
                double rate = fromCurrency.RateToCNY / toCurrency.RateToCNY;

                // The output is a 3×3 block at rows r to r+2 and columns c to c+2. It overwrites
                // whatever those cells held: a header row, a numeric row, and a row of currency
                // codes.
                int r = startCell.Row;
                int c = startCell.Column;
                var ws = startCell.Worksheet;

                ws.Cells[r, c] = "源货币数额";
                ws.Cells[r, c + 1] = "汇率";
                ws.Cells[r, c + 2] = "目标货币数额";

                // Numbers are written as doubles so Excel stores them as numeric values usable in
                // formulas.
                ws.Cells[r + 1, c] = amount;
                ws.Cells[r + 1, c + 1] = rate;
                ws.Cells[r + 1, c + 2] = result;

                ws.Cells[r + 2, c] = fromCurrency.Code;
                ws.Cells[r + 2, c + 1] = $"{fromCurrency.Code}→{toCurrency.Code}";
                ws.Cells[r + 2, c + 2] = toCurrency.Code;

                // 简单格式化
                var headerRange = ws.Range[ws.Cells[r, c], ws.Cells[r, c + 2]];
                headerRange.Font.Bold = true;
                headerRange.Interior.Color = System.Drawing.Color.FromArgb(220, 235, 200);

                MessageBox.Show($"已将汇率换算结果写入到选中单元格起始位置。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // COM errors, such as a protected sheet or Excel busy with cell editing, end up
                // here. The message shows ex.Message.
                MessageBox.Show("写入 Excel 失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 货币信息类
        /// </summary>
        private class CurrencyInfo
        {
            /// <summary>
            /// Name is the only field searched for partial matches in FindCurrencyIndex.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Code is matched exactly, ignoring case, by FindCurrencyIndex, and looked up as a key
            /// in the downloaded rates object. It must therefore use the same codes as the
            /// responses.
            /// </summary>
            public string Code { get; set; }
            /// <summary>
            /// Value in CNY of one unit of this currency. It is written by ParseAndUpdateRates and
            /// read by every conversion, and must be non-zero when used as a target or the division
            /// gives infinity.
            /// </summary>
            public double RateToCNY { get; set; }
            /// <summary>
            /// Text of both the combo-box items and the auto-complete entries, code then two spaces
            /// then name. FindCurrencyIndex compares exactly against this format, so changing it
            /// changes which typed text counts as an exact match.
            /// </summary>
            public string DisplayText => $"{Code}  {Name}";
        }
    }
}
