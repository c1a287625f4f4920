/*
 * Serves as the Word COM add-in entry point and ribbon callback target. OnConnection stores the
 * host Application in a static field and starts the memo reminder service, and OnDisconnection
 * releases that reference. GetCustomUI loads the embedded ribbon XML and passes it to
 * ApplyVipGuard. ApplyVipGuard points the onAction of every button outside the grpVIP group at
 * OnGuardedAction and records each original callback name in a static dictionary keyed by button
 * id. When such a button is clicked, OnGuardedAction finds the original name, requires CheckVIP to
 * pass, and invokes the matching handler by reflection; each handler forwards to a static feature
 * class. GetCustomUI must therefore run before any guarded click, and buttons inside grpVIP keep
 * their direct callbacks, so they work without a license.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using Extensibility;
using Application = Microsoft.Office.Interop.Word.Application;

namespace AlmeRia
{
    /// <summary>
    /// Exposed to COM under this fixed GUID and ProgId, through which the host creates the class
    /// and calls both add-in and ribbon interfaces.
    /// </summary>
    [ComVisible(true)]
    [Guid("A3F5B2C1-7D8E-4F6A-9B0C-1E2D3F4A5B6C")]
    [ProgId("AlmeRia.Ribbon")]
    public class Ribbon : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Ribbon UI handle delivered once by OnRibbonLoad and kept for the lifetime of this
        /// instance.
        /// </summary>
        private IRibbonUI _ribbon;
        /// <summary>
        /// Static so that the static WordApp property and static helpers reach the host without an
        /// instance; set in OnConnection and cleared in OnDisconnection.
        /// </summary>
        private static Application _wordApp;
        /// <summary>
        /// The one activation dialog currently open, or null; ShowVipDialog reuses it and its
        /// FormClosed handler resets it.
        /// </summary>
        private static VIPActivationDialog _vipDialog;

        /// <summary>
        /// Throws InvalidOperationException instead of returning null when read before OnConnection
        /// has stored the host or after OnDisconnection has cleared it.
        /// </summary>
        public static Application WordApp
        {
            get { return _wordApp ?? throw new InvalidOperationException("Word 应用未初始化"); }
        }

        /// <summary>
        /// The host object is cast and stored before the memo calls run, so it is already set when
        /// they execute. Any failure, including a bad cast, is shown in a message box and not
        /// rethrown, so Word keeps loading; the static field may then already hold the application,
        /// depending on which step failed.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                _wordApp = (Application)application;
                MemoManager.Init(null);
                MemoManager.TryStartReminderService();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "DZY办公方舟 Word 插件连接失败：" + ex.Message,
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Releases the single COM reference taken in OnConnection and nulls the field, after which
        /// WordApp throws; any exception here is swallowed so shutdown is not interrupted.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            try
            {
                if (_wordApp != null)
                {
                    Marshal.ReleaseComObject(_wordApp);
                    _wordApp = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Remaining IDTExtensibility2 members, required by the interface, do no work.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        /// <summary>
        /// Returns the same XML for every RibbonID because the argument is not read. The resource
        /// name must equal the namespace-qualified name of the embedded file; if it does not,
        /// GetManifestResourceStream returns null, the StreamReader constructor throws, and the
        /// catch returns the fallback markup.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "AlmeRia.功能区.xml";
                string xmlContent;
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    xmlContent = reader.ReadToEnd();
                }
                // The loaded XML is rewritten before Office sees it, so the guard map is rebuilt
                // on each call to this method.
                return ApplyVipGuard(xmlContent);
            }
            catch (Exception)
            {
                // Fallback shows a single tab holding a label whose text comes from a GetErrorText
                // callback. It does not go through ApplyVipGuard, and it contains no buttons to
                // guard.
                return "<customUI xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\">" +
                       "<ribbon><tabs><tab id=\"tabRENRIFENWord\" label=\"DZY办公方舟\">" +
                       "<group id=\"grpErr\"><label id=\"lblErr\" getText=\"GetErrorText\"/></group>" +
                       "</tab></tabs></ribbon></customUI>";
            }
        }

        /// <summary>
        /// Maps button id to the original onAction method name, for example "btnMemo" to "OnMemo".
        /// It is static, so every instance shares it, and it is cleared and refilled by each
        /// ApplyVipGuard call.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _guardedActions =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Parses the XML, rewrites the onAction attribute of each qualifying button, and
        /// serializes the modified document. Example: a button with id "btnMemo" and onAction
        /// "OnMemo" comes out with onAction "OnGuardedAction", and the map gains "btnMemo" to
        /// "OnMemo". If parsing or rewriting throws, the input is returned unchanged, so its
        /// callbacks keep their original names.
        /// </summary>
        private static string ApplyVipGuard(string xml)
        {
            try
            {
                // Cleared first so that ids from an earlier load do not remain mapped after the
                // markup changes.
                _guardedActions.Clear();
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(xml);
                System.Xml.XmlNamespaceManager nsMgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
                // The prefix is needed because an unprefixed XPath name matches only elements with
                // no namespace. Buttons declared under a different customUI namespace URI are
                // therefore not selected.
                nsMgr.AddNamespace("c", "http://schemas.microsoft.com/office/2006/01/customui");
                // Matches elements named button at any depth, including inside menus. Other
                // control types such as toggle buttons or check boxes keep their own callbacks.
                System.Xml.XmlNodeList buttons = doc.SelectNodes("//c:button", nsMgr);
                if (buttons != null)
                {
                    foreach (System.Xml.XmlNode node in buttons)
                    {
                        // Buttons anywhere beneath the grpVIP group are left pointing at their
                        // handlers, so activation stays reachable without passing CheckVIP.
                        if (IsInVipGroup(node)) continue;
                        System.Xml.XmlAttribute attr = node.Attributes?["onAction"];
                        string id = node.Attributes?["id"]?.Value ?? "";
                        // Buttons lacking either an id or a non-empty onAction are left as they
                        // are, because the click could not be mapped back without both.
                        if (attr != null && !string.IsNullOrEmpty(attr.Value) && !string.IsNullOrEmpty(id))
                        {
                            // If two buttons share an id, the later one's callback overwrites the
                            // earlier entry, and both clicks then run the later handler.
                            _guardedActions[id] = attr.Value;
                            attr.Value = "OnGuardedAction";
                        }
                    }
                }
                return doc.OuterXml;
            }
            catch
            {
                return xml;
            }
        }

        /// <summary>
        /// Walks every ancestor up to the document node, whose ParentNode is null. It matches on
        /// the qualified name, so only group elements written without a prefix and with id exactly
        /// grpVIP count.
        /// </summary>
        private static bool IsInVipGroup(System.Xml.XmlNode button)
        {
            System.Xml.XmlNode parent = button.ParentNode;
            while (parent != null)
            {
                if (parent.Name == "group" &&
                    parent.Attributes?["id"]?.Value == "grpVIP")
                {
                    return true;
                }
                parent = parent.ParentNode;
            }
            return false;
        }

        /// <summary>
        /// Returns silently for a null control or an id the map does not hold. When CheckVIP fails
        /// it returns without further message, because CheckVIP has already shown its own prompt or
        /// dialog.
        /// </summary>
        public void OnGuardedAction(IRibbonControl c)
        {
            if (c == null || !_guardedActions.TryGetValue(c.Id ?? "", out string actualName)) return;
            if (!CheckVIP()) return;
            try
            {
                // Looks up public or non-public instance methods by the recorded name. Overloads
                // with that name make GetMethod throw AmbiguousMatchException, which the catch
                // reports.
                var method = typeof(Ribbon).GetMethod(actualName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method == null) { WordHelper.Error("功能未实现：" + actualName); return; }
                // The handler is called with exactly one argument, the clicked control, so every
                // target must take a single IRibbonControl; any other signature throws and is
                // reported as a failure.
                method.Invoke(this, new object[] { c });
            }
            catch (Exception ex)
            {
                // Reflection wraps the handler's own exception in TargetInvocationException, so
                // the inner one is unwrapped to show the feature's real message.
                Exception inner = (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                    ? ex.InnerException : ex;
                WordHelper.Error("执行失败：" + inner.Message);
            }
        }

        /// <summary>
        /// Has three outcomes: activated and unexpired returns true with no UI; activated but
        /// expired shows a warning with the status text, opens the dialog and returns false; not
        /// activated opens the dialog and returns false.
        /// </summary>
        public static bool CheckVIP()
        {
            // VIP权限验证
            if (LicenseManager.IsActivated())
            {
                // 已激活但可能过期
                if (!LicenseManager.IsExpired())
                    return true; // 有效VIP
                // 已过期
                else
                {
                    // The expiration status text is fetched only in the expired branch, just to
                    // build the warning message.
                    string expireText = LicenseManager.GetExpirationStatusText();
                    MessageBox.Show(
                        "您的VIP已到期！\n\n" + expireText + "\n\n请重新激活以继续使用全部功能。\n点击VIP会员分组中的「VIP激活」进行续费激活。",
                        "VIP已到期", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // MessageBox.Show blocks until dismissed, so the activation dialog appears
                    // only after the user closes the warning.
                    ShowVipDialog();
                    return false;
                }
            }
            // 未激活
            ShowVipDialog();
            return false;
        }

        /// <summary>
        /// Keeps at most one modeless dialog through the static field. An existing undisposed
        /// dialog is restored from minimized and brought forward; otherwise a new one is created
        /// and shown with Show, not ShowDialog, so Word remains usable. Failures are reported
        /// through WordHelper.Error.
        /// </summary>
        private static void ShowVipDialog()
        {
            try
            {
                if (_vipDialog != null && !_vipDialog.IsDisposed)
                {
                    _vipDialog.WindowState = FormWindowState.Normal;
                    _vipDialog.BringToFront();
                    _vipDialog.Activate();
                }
                else
                {
                    _vipDialog = new VIPActivationDialog();
                    // Clearing the field when the form closes makes the next call take the create
                    // branch rather than touching a closed form.
                    _vipDialog.FormClosed += (_, _) => { _vipDialog = null; };
                    _vipDialog.Show();
                }
            }
            catch (Exception ex)
            {
                WordHelper.Error("打开VIP激活窗口失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Stores the IRibbonUI handed over when the ribbon loads, in the instance field.
        /// </summary>
        public void OnRibbonLoad(IRibbonUI ribbon) { _ribbon = ribbon; }

        /// <summary>
        /// The icon is looked up by the control's id, so the factory must know every id that uses
        /// this callback.
        /// </summary>
        public stdole.IPictureDisp GetBtnIcon(IRibbonControl c) { return WordIconFactory.GetIcon(c.Id); }

        /// <summary>
        /// Passes this Ribbon instance to the shared search dialog.
        /// </summary>
        public void OnFeatureSearch(IRibbonControl c) { FeatureSearchDialog.ShowSingleton(this); }
        /// <summary>
        /// Every handler from here down ignores its control argument and forwards to one static
        /// feature method. The method names are what the ribbon XML and the reflection lookup in
        /// OnGuardedAction refer to, so renaming one breaks both unless the XML changes too, and
        /// each must keep the single IRibbonControl parameter.
        /// </summary>
        public void OnMemo(IRibbonControl c) { MemoFeatures.ShowMemo(); }
        public void OnExportComments(IRibbonControl c) { TableFeatures.ExportComments(); }
        public void OnTableBestWidth(IRibbonControl c) { TableFeatures.TableBestWidth(); }
        public void OnExportTableSingle(IRibbonControl c) { TableFeatures.ExportTableSingle(); }
        public void OnExportTableMulti(IRibbonControl c) { TableFeatures.ExportTableMulti(); }
        public void OnSelectAllTables(IRibbonControl c) { TableFeatures.SelectAllTables(); }
        public void OnSplitCrossPageTable(IRibbonControl c) { TableFeatures.SplitCrossPageTable(); }
        public void OnSplitTableByPage(IRibbonControl c) { TableFeatures.SplitTableByPage(); }
        public void OnMarkMaxMin(IRibbonControl c) { TableFeatures.MarkMaxMin(); }
        public void OnCenterAllTables(IRibbonControl c) { TableFeatures.CenterAllTables(); }
        public void OnTableNumbering(IRibbonControl c) { TableFeatures.TableNumbering(); }
        public void OnTableCaption(IRibbonControl c) { TableFeatures.TableCaption(); }
        public void OnTableTopTitle(IRibbonControl c) { TableFeatures.TableTopTitle(); }
        public void OnThreeLineTable(IRibbonControl c) { TableFeatures.ThreeLineTable(); }
        public void OnDeleteAllTables(IRibbonControl c) { TableFeatures.DeleteAllTables(); }
        public void OnDeleteEmptyRows(IRibbonControl c) { TableFeatures.DeleteEmptyRows(); }
        public void OnDeleteEmptyParagraphs(IRibbonControl c) { TableFeatures.DeleteEmptyParagraphs(); }
        public void OnDeleteParaEndSpaces(IRibbonControl c) { TableFeatures.DeleteParaEndSpaces(); }
        public void OnMergeSameItems(IRibbonControl c) { TableFeatures.MergeSameItems(); }
        /// <summary>
        /// The handler name differs from the feature it calls; only the handler name has to match
        /// the XML.
        /// </summary>
        public void OnBatchInsertImageToCell(IRibbonControl c) { ImageFeatures.InsertImageToSelectedCells(); }
        public void OnBatchSelectRowsCols(IRibbonControl c) { TableFeatures.BatchSelectRowsCols(); }
        public void OnBatchScaleImage(IRibbonControl c) { ImageFeatures.BatchScaleImage(); }
        public void OnUnifyImageSize(IRibbonControl c) { ImageFeatures.UnifyImageSize(); }
        public void OnConvertImageFormat(IRibbonControl c) { ImageFeatures.ConvertImageFormat(); }
        public void OnBatchInsertImage(IRibbonControl c) { ImageFeatures.BatchInsertImage(); }
        public void OnInsertImageToTableV(IRibbonControl c) { ImageFeatures.InsertImageToTableV(); }
        public void OnInsertImageToTableH(IRibbonControl c) { ImageFeatures.InsertImageToTableH(); }
        public void OnBatchExportImage(IRibbonControl c) { ImageFeatures.BatchExportImage(); }
        public void OnBatchInsertWebImage(IRibbonControl c) { ImageFeatures.BatchInsertWebImage(); }
        public void OnUnifyDocImageSize(IRibbonControl c) { ImageFeatures.UnifyDocImageSize(); }
        public void OnScaleDocImage(IRibbonControl c) { ImageFeatures.ScaleDocImage(); }
        public void OnMergeImages(IRibbonControl c) { ImageFeatures.MergeImages(); }
        public void OnAdjustImageWrap(IRibbonControl c) { ImageFeatures.AdjustImageWrap(); }
        public void OnImageCaption(IRibbonControl c) { ImageFeatures.ImageCaption(); }
        public void OnCenterImages(IRibbonControl c) { ImageFeatures.CenterImages(); }
        public void OnImportImageByCellValue(IRibbonControl c) { ImageFeatures.ImportImageByCellValue(); }
        public void OnCreateImageCatalog(IRibbonControl c) { ImageFeatures.CreateImageCatalog(); }
        public void OnSelectAllImages(IRibbonControl c) { ImageFeatures.SelectAllImages(); }
        public void OnUnifyColImageFormat(IRibbonControl c) { ImageFeatures.UnifyColImageFormat(); }
        public void OnUnifyRowImageFormat(IRibbonControl c) { ImageFeatures.UnifyRowImageFormat(); }
        public void OnUnifyTableImageFormat(IRibbonControl c) { ImageFeatures.UnifyTableImageFormat(); }
        public void OnMarkAllNumbers(IRibbonControl c) { MarkFeatures.MarkAllNumbers(); }
        public void OnMarkGreaterThan(IRibbonControl c) { MarkFeatures.MarkGreaterThan(); }
        public void OnMarkLessThan(IRibbonControl c) { MarkFeatures.MarkLessThan(); }
        public void OnMarkWithSuffix(IRibbonControl c) { MarkFeatures.MarkWithSuffix(); }
        public void OnMarkWithPrefix(IRibbonControl c) { MarkFeatures.MarkWithPrefix(); }
        public void OnMarkGreaterThanSuffix(IRibbonControl c) { MarkFeatures.MarkGreaterThanSuffix(); }
        public void OnMarkLessThanSuffix(IRibbonControl c) { MarkFeatures.MarkLessThanSuffix(); }
        public void OnMarkGreaterThanPrefix(IRibbonControl c) { MarkFeatures.MarkGreaterThanPrefix(); }
        public void OnMarkLessThanPrefix(IRibbonControl c) { MarkFeatures.MarkLessThanPrefix(); }
        public void OnClearEmptyLines(IRibbonControl c) { ClearFeatures.ClearEmptyLines(); }
        public void OnClearLineStartSpaces(IRibbonControl c) { ClearFeatures.ClearLineStartSpaces(); }
        public void OnClearLineEndSpaces(IRibbonControl c) { ClearFeatures.ClearLineEndSpaces(); }
        public void OnClearHyperlinks(IRibbonControl c) { ClearFeatures.ClearHyperlinks(); }
        public void OnClearTextBoxes(IRibbonControl c) { ClearFeatures.ClearTextBoxes(); }
        public void OnClearAllImages(IRibbonControl c) { ClearFeatures.ClearAllImages(); }
        public void OnClearSmallImages(IRibbonControl c) { ClearFeatures.ClearSmallImages(); }
        public void OnClearTrailingEmptyLines(IRibbonControl c) { ClearFeatures.ClearTrailingEmptyLines(); }
        /// <summary>
        /// The split, merge and replace handlers forward to DocFeatures, and those that follow
        /// forward to MultiDocFeatures.
        /// </summary>
        public void OnSplitByPage(IRibbonControl c) { DocFeatures.SplitByPage(); }
        public void OnSplitCustom(IRibbonControl c) { DocFeatures.SplitCustom(); }
        public void OnSplitByHeading1(IRibbonControl c) { DocFeatures.SplitByHeading1(); }
        public void OnMergeDocs(IRibbonControl c) { DocFeatures.MergeDocs(); }
        public void OnBatchReplace(IRibbonControl c) { DocFeatures.BatchReplace(); }
        public void OnMultiDocReplace(IRibbonControl c) { MultiDocFeatures.MultiDocReplace(); }
        public void OnMultiDocPrint(IRibbonControl c) { MultiDocFeatures.MultiDocPrint(); }
        public void OnRenameFiles(IRibbonControl c) { MultiDocFeatures.RenameFiles(); }
        public void OnChangeFileProperties(IRibbonControl c) { MultiDocFeatures.ChangeFileProperties(); }
        /// <summary>
        /// Sits among the MultiDocFeatures handlers but opens QuickTocLayoutFeatures.
        /// </summary>
        public void OnQuickTocLayout(IRibbonControl c) { QuickTocLayoutFeatures.Show(); }
        public void OnBatchPageNumber(IRibbonControl c) { MultiDocFeatures.BatchPageNumber(); }
        public void OnBatchClearHeaderFooter(IRibbonControl c) { MultiDocFeatures.BatchClearHeaderFooter(); }
        public void OnClearEvenPages(IRibbonControl c) { MultiDocFeatures.ClearEvenPages(); }
        public void OnClearOddPages(IRibbonControl c) { MultiDocFeatures.ClearOddPages(); }
        public void OnBatchAddNumber(IRibbonControl c) { MultiDocFeatures.BatchAddNumber(); }
        public void OnBatchConvertFormat(IRibbonControl c) { MultiDocFeatures.BatchConvertFormat(); }
        public void OnDeleteHeaderFooterEmptyLines(IRibbonControl c) { MultiDocFeatures.DeleteHeaderFooterEmptyLines(); }
        public void OnDeleteAllSectionBreaks(IRibbonControl c) { MultiDocFeatures.DeleteAllSectionBreaks(); }
        public void OnBatchSetMargins(IRibbonControl c) { MultiDocFeatures.BatchSetMargins(); }
        public void OnBatchDeleteNthPage(IRibbonControl c) { MultiDocFeatures.BatchDeleteNthPage(); }
        public void OnModifyHeaderFooterFont(IRibbonControl c) { MultiDocFeatures.ModifyHeaderFooterFont(); }
        public void OnDeleteOrInsertLastPage(IRibbonControl c) { MultiDocFeatures.DeleteOrInsertLastPage(); }
        public void OnBatchExtractImages(IRibbonControl c) { MultiDocFeatures.BatchExtractImages(); }
        public void OnInsertSameImageToMultiDoc(IRibbonControl c) { MultiDocFeatures.InsertSameImageToMultiDoc(); }
        public void OnBatchAddWatermark(IRibbonControl c) { MultiDocFeatures.BatchAddWatermark(); }
        public void OnBatchClearHeaderUnderline(IRibbonControl c) { MultiDocFeatures.BatchClearHeaderUnderline(); }
        /// <summary>
        /// Conversion and extraction handlers forward to ConvertFeatures.
        /// </summary>
        public void OnPdfToPng(IRibbonControl c) { ConvertFeatures.PdfToPng(); }
        public void OnPdfToDocx(IRibbonControl c) { ConvertFeatures.PdfToDocx(); }
        public void OnDocxToExcel(IRibbonControl c) { ConvertFeatures.DocxToExcel(); }
        public void OnMultiDocToExcel(IRibbonControl c) { ConvertFeatures.MultiDocToExcel(); }
        public void OnMultiDocToExcelAlt(IRibbonControl c) { ConvertFeatures.MultiDocToExcelAlt(); }
        public void OnSingleDocToExcel(IRibbonControl c) { ConvertFeatures.SingleDocToExcel(); }
        public void OnSingleDocToExcelAlt(IRibbonControl c) { ConvertFeatures.SingleDocToExcelAlt(); }
        public void OnExportUnderlinedToExcel(IRibbonControl c) { ConvertFeatures.ExportUnderlinedToExcel(); }
        public void OnExtractByRefToExcel(IRibbonControl c) { ConvertFeatures.ExtractByRefToExcel(); }
        public void OnExtractByRefToExcelMulti(IRibbonControl c) { ConvertFeatures.ExtractByRefToExcelMulti(); }
        public void OnExtractByPosAndTableToExcel(IRibbonControl c) { ConvertFeatures.ExtractByPosAndTableToExcel(); }
        public void OnExtractByPosSingleDoc(IRibbonControl c) { ConvertFeatures.ExtractByPosSingleDoc(); }
        /// <summary>
        /// General text, number and selection tools forward to CommonFeatures.
        /// </summary>
        public void OnParagraphIndent(IRibbonControl c) { CommonFeatures.ParagraphIndent(); }
        public void OnTableCalc(IRibbonControl c) { CommonFeatures.TableCalc(); }
        public void OnInsertNumbering(IRibbonControl c) { CommonFeatures.InsertNumbering(); }
        public void OnQRCode(IRibbonControl c) { CommonFeatures.QRCode(); }
        public void OnBarcode(IRibbonControl c) { CommonFeatures.Barcode(); }
        public void OnCalendar(IRibbonControl c) { CommonFeatures.Calendar(); }
        public void OnCircledNumber(IRibbonControl c) { CommonFeatures.CircledNumber(); }
        public void OnManualNumbering(IRibbonControl c) { CommonFeatures.ManualNumbering(); }
        public void OnInvertSelection(IRibbonControl c) { CommonFeatures.InvertSelection(); }
        public void OnExtractNumber(IRibbonControl c) { CommonFeatures.ExtractNumber(); }
        public void OnDayNightMode(IRibbonControl c) { CommonFeatures.DayNightMode(); }
        public void OnSignature(IRibbonControl c) { CommonFeatures.Signature(); }
        public void OnSelectNumbers(IRibbonControl c) { CommonFeatures.SelectNumbers(); }
        public void OnContractManage(IRibbonControl c) { CommonFeatures.ContractManage(); }
        public void OnFreePaging(IRibbonControl c) { CommonFeatures.FreePaging(); }
        public void OnAmountToChinese(IRibbonControl c) { CommonFeatures.AmountToChinese(); }
        public void OnRestoreToLower(IRibbonControl c) { CommonFeatures.RestoreToLower(); }
        public void OnAmountYuanToUpper(IRibbonControl c) { CommonFeatures.AmountYuanToUpper(); }
        public void OnDecimalToPercent(IRibbonControl c) { CommonFeatures.DecimalToPercent(); }
        public void OnCalcExpression(IRibbonControl c) { CommonFeatures.CalcExpression(); }
        public void OnThousandsSeparator(IRibbonControl c) { CommonFeatures.ThousandsSeparator(); }
        public void OnPunctuationFullHalf(IRibbonControl c) { CommonFeatures.PunctuationFullHalf(); }
        public void OnQuickSettings(IRibbonControl c) { CommonFeatures.QuickSettings(); }
        public void OnUnlockEditing(IRibbonControl c) { CommonFeatures.UnlockEditing(); }
        public void OnParagraphEncrypt(IRibbonControl c) { CommonFeatures.ParagraphEncrypt(); }
        public void OnLocateDuplicateWords(IRibbonControl c) { CommonFeatures.LocateDuplicateWords(); }
        public void OnSelectParagraphsByString(IRibbonControl c) { CommonFeatures.SelectParagraphsByString(); }
        public void OnSelectParagraphsByFontColor(IRibbonControl c) { CommonFeatures.SelectParagraphsByFontColor(); }
        public void OnSelectHighlightedParagraphs(IRibbonControl c) { CommonFeatures.SelectHighlightedParagraphs(); }
        public void OnSelectTextOnlyParagraphs(IRibbonControl c) { CommonFeatures.SelectTextOnlyParagraphs(); }
        public void OnHighFrequencyWords(IRibbonControl c) { CommonFeatures.HighFrequencyWords(); }
        public void OnBatchSuperscript(IRibbonControl c) { CommonFeatures.BatchSuperscript(); }
        public void OnDateToChinese(IRibbonControl c) { CommonFeatures.DateToChinese(); }
        public void OnGenerateOutline(IRibbonControl c) { CommonFeatures.GenerateOutline(); }
        public void OnFindNext(IRibbonControl c) { CommonFeatures.FindNext(); }
        public void OnMarkAll(IRibbonControl c) { CommonFeatures.MarkAll(); }
        public void OnExtractPinyin(IRibbonControl c) { CommonFeatures.ExtractPinyin(); }
        /// <summary>
        /// If its button sits inside grpVIP, this runs directly without CheckVIP; outside that
        /// group it would be gated like any other button.
        /// </summary>
        public void OnVIPActivate(IRibbonControl c) { CommonFeatures.VIPActivate(); }
        /// <summary>
        /// These two forward to VipFeatures and, like OnVIPActivate, bypass the guard only when
        /// their buttons are placed in the grpVIP group.
        /// </summary>
        public void OnGzhQRPressed(IRibbonControl c) { VipFeatures.ShowGzhQR(); }
        public void OnVideoGuidePressed(IRibbonControl c) { VipFeatures.ShowVideoGuide(); }
    }
}
