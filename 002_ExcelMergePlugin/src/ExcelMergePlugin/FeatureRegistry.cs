/*
 * Builds the list of features as FeatureInfo records, each pairing a display name, a group, a
 * description, a callback method name and search keywords. GetAllFeaturesInternal hard-codes the
 * entries in a fixed order and returns a new list on every call. GetAllFeatures starts from that
 * list. When it is given a ribbon type, it reflects over that type's instance methods and appends
 * one entry for each method that carries RENRIFENFeatureAttribute and whose name is not already a
 * manual CallbackName. Nothing is cached or kept between calls, so the registry holds no state and
 * its two methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 功能注册表 - 手动注册的功能列表，加上带 [RENRIFENFeature] 特性的回调方法
    /// </summary>
    public static class FeatureRegistry
    {
        /// <summary>
        /// 手动注册的功能
        /// </summary>
        private static List<FeatureInfo> GetAllFeaturesInternal()
        {
            // Entries are returned in exactly the order they are added here, and nothing sorts
            // them by Group or Name. Entries of one Group are not kept together either: 单元格
            // entries appear in several sections further down. The section comments are only
            // labels, because each entry's own Group string decides its group; an entry moved to
            // another section keeps its old group unless its Group is edited too.
            var features = new List<FeatureInfo>();

            // ===== 单元格操作类 (需手动维护，未添加 RENRIFENFeature 特性的回调) =====
            features.Add(new FeatureInfo { Name = "合并相同单元格", Group = "单元格", Description = "合并选中区域中相同内容的单元格，支持纵向合并和横向合并", CallbackName = "OnMergeButtonPressed", Keywords = new[] { "合并", "相同", "单元格", "合并单元格" } });
            // CallbackName is compared by name only, ignoring case and not by signature, against
            // the methods of the ribbon type given to GetAllFeatures. A match there keeps an
            // attributed method of the same name from being added as a second entry.
            features.Add(new FeatureInfo { Name = "取消合并并填充", Group = "单元格", Description = "取消所有合并单元格并用原内容填充所有单元格", CallbackName = "OnUnmergeFillButtonPressed", Keywords = new[] { "取消合并", "填充", "合并单元格", "拆分" } });
            // The Keywords array is stored exactly as written, with no trimming or de-duplication,
            // and its length varies from entry to entry.
            features.Add(new FeatureInfo { Name = "高亮公式单元格", Group = "单元格", Description = "将包含公式的单元格以浅黄色背景高亮", CallbackName = "OnHighlightFormulaPressed", Keywords = new[] { "高亮", "公式", "浅黄色", "标记" } });
            features.Add(new FeatureInfo { Name = "删除空单元格", Group = "单元格", Description = "删除选中区域内所有空白单元格，下方非空单元格自动上移", CallbackName = "OnDeleteEmptyCellsPressed", Keywords = new[] { "删除", "空白", "空单元格", "上移" } });
            features.Add(new FeatureInfo { Name = "处理假空单元格", Group = "单元格", Description = "将看起来是空白但实际包含空格、不可见字符的假空单元格彻底清空", CallbackName = "OnFixFakeEmptyPressed", Keywords = new[] { "假空", "空格", "不可见", "清空", "空值" } });
            features.Add(new FeatureInfo { Name = "合并单元格排序", Group = "单元格", Description = "对包含合并单元格的区域按指定字段正确排序", CallbackName = "OnMergeCellSortPressed", Keywords = new[] { "排序", "合并单元格", "筛选" } });
            features.Add(new FeatureInfo { Name = "合并单元格计算", Group = "单元格", Description = "对合并单元格进行求和、计数等统计计算", CallbackName = "OnMergeCellCalcPressed", Keywords = new[] { "计算", "合并单元格", "求和", "计数" } });

            // ===== 独立功能类 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "多级菜单", Group = "独立功能", Description = "设置1-5级联动下拉菜单，依次选择每级数据源区域和目标起始单元格，自动生成级联数据验证下拉列表", CallbackName = "OnMultiLevelMenuPressed", Keywords = new[] { "多级", "菜单", "联动", "下拉", "级联" } });
            // This and the 多级菜单 entry just before it are the only entries whose Group is 独立功能.
            features.Add(new FeatureInfo { Name = "禁止录入重复值", Group = "独立功能", Description = "对指定单元格区域或整列设置数据验证，禁止录入重复数值。可选择区域或输入列号", CallbackName = "OnNoDupEntryPressed", Keywords = new[] { "禁止", "重复", "唯一", "数据验证", "去重" } });

            // ===== 单元格操作 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "清除格式", Group = "单元格", Description = "清除选中区域的格式保留内容", CallbackName = "OnClearFormatPressed", Keywords = new[] { "清除", "格式", "样式" } });
            // This section reuses the 单元格 group of the first section. In list order, the two 独立功能
            // entries split that one group into two runs.
            features.Add(new FeatureInfo { Name = "数值文本互转", Group = "单元格", Description = "将数值格式与文本格式相互转换", CallbackName = "OnNumberTextConvertPressed", Keywords = new[] { "数值", "文本", "转换", "格式" } });
            features.Add(new FeatureInfo { Name = "批量锁定公式区域", Group = "单元格", Description = "批量锁定包含公式的单元格区域，保护公式不被修改", CallbackName = "OnLockFormulasPressed", Keywords = new[] { "锁定", "公式", "保护", "工作表保护" } });
            features.Add(new FeatureInfo { Name = "上/下标", Group = "单元格", Description = "将选中单元格内容设置为上标或下标格式", CallbackName = "OnSuperscriptPressed", Keywords = new[] { "上标", "下标", "字体格式" } });
            features.Add(new FeatureInfo { Name = "行列互转", Group = "单元格", Description = "将行数据与列数据相互转换（转置）", CallbackName = "OnRowColTransformPressed", Keywords = new[] { "行列", "转置", "互换", "转换" } });
            // Although it sits in the 单元格 section, this entry's Group is 辅助与扩展工具. It therefore
            // belongs to that group, and in list order it comes well before the section that
            // carries that heading.
            features.Add(new FeatureInfo { Name = "随机数据", Group = "辅助与扩展工具", Description = "生成随机数、随机文本、随机日期等测试数据", CallbackName = "OnRandomDataPressed", Keywords = new[] { "随机", "生成", "测试数据", "模拟" } });
            features.Add(new FeatureInfo { Name = "日期工具", Group = "单元格", Description = "日期格式转换、计算工作日、日期差等", CallbackName = "OnDateToolsPressed", Keywords = new[] { "日期", "时间", "工作日", "日期差" } });
            features.Add(new FeatureInfo { Name = "区域连接内容", Group = "单元格", Description = "将多个单元格区域的内容连接合并到一起", CallbackName = "OnRangeJoinPressed", Keywords = new[] { "连接", "合并内容", "拼接", "CONCAT" } });
            features.Add(new FeatureInfo { Name = "数值录入", Group = "单元格", Description = "快速数值录入辅助工具", CallbackName = "OnNumEntryPressed", Keywords = new[] { "数值", "录入", "输入", "快速" } });
            features.Add(new FeatureInfo { Name = "多区域复制", Group = "单元格", Description = "同时复制多个不连续区域到指定目标位置，支持批量操作", CallbackName = "OnMultiRegionCopyPressed", Keywords = new[] { "复制", "多区域", "区域复制", "批量复制", "多块复制" } });
            features.Add(new FeatureInfo { Name = "插入多行/多列", Group = "单元格", Description = "批量插入多行或多列到指定位置", CallbackName = "OnInsertRowsColumnsPressed", Keywords = new[] { "插入", "多行", "多列", "插入行", "插入列", "批量插入" } });
            // The keyword 复制 also appears on 多区域复制 and 带格式复制. A keyword does not identify one
            // entry, because several entries may share it.
            features.Add(new FeatureInfo { Name = "复制公式", Group = "单元格", Description = "复制单元格公式并保留原始引用不变，支持多区域", CallbackName = "OnCopyFormulaPressed", Keywords = new[] { "复制", "公式", "公式复制", "引用不变", "保持公式" } });
            features.Add(new FeatureInfo { Name = "带格式复制", Group = "单元格", Description = "复制单元格数据时同时保留完整格式信息，包括字体、颜色、边框、对齐等", CallbackName = "OnCopyWithFormatPressed", Keywords = new[] { "复制", "格式", "带格式复制", "格式复制", "复制格式" } });
            features.Add(new FeatureInfo { Name = "批注管理", Group = "单元格", Description = "查看、编辑、删除批注，支持批量替换批注内容", CallbackName = "OnCommentManagerPressed", Keywords = new[] { "批注", "注释", "批注管理", "批量替换", "编辑批注" } });
            features.Add(new FeatureInfo { Name = "生成序列号", Group = "单元格", Description = "生成循环序列号，支持基础重复、等差数列、分组递增三种模式，自动填充到选中区域", CallbackName = "OnGenerateSerialPressed", Keywords = new[] { "序列", "序列号", "循环", "等差", "递增", "重复", "编号", "序号" } });
            features.Add(new FeatureInfo { Name = "公式翻译", Group = "单元格", Description = "对选中单元格中的公式进行智能翻译与逻辑解析，按计算顺序分层展示，支持常见运算符、函数及自定义公式解析", CallbackName = "OnFormulaTranslatePressed", Keywords = new[] { "公式", "翻译", "解析", "解释", "函数", "表达式", "fx" } });
            features.Add(new FeatureInfo { Name = "快速输入", Group = "单元格", Description = "对设置的单元格区域实现快速输入，可自动弹出搜索框，支持实时筛选和快速定位输入", CallbackName = "OnQuickInputPressed", Keywords = new[] { "快速输入", "搜索", "筛选", "下拉", "自动完成", "快捷输入", "输入" } });
            // Keywords can mix English tokens such as WrapText with Chinese ones in the same
            // array; each element is kept as one keyword string.
            features.Add(new FeatureInfo { Name = "合并单元格自动换行", Group = "单元格", Description = "让合并单元格区域在自动换行与不换行之间自由切换，换行时自动调整行高", CallbackName = "OnMergeWrapTogglePressed", Keywords = new[] { "合并单元格", "换行", "自动换行", "调整行高", "WrapText" } });

            // ===== 导航 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "导航", Group = "导航", Description = "停靠在Excel左侧，显示所有打开的工作簿和工作表，点击快速切换", CallbackName = "OnNavigationPressed", Keywords = new[] { "导航", "工作簿", "工作表", "切换", "目录" } });

            // ===== 工作表/簿 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "创建目录", Group = "工作表/簿", Description = "新建目录工作表列出所有工作表名称，并在每个工作表A1插入返回目录链接", CallbackName = "OnCreateTocPressed", Keywords = new[] { "目录", "工作表", "导航", "目录页" } });
            // The callback suffix differs between entries, ButtonPressed here and Pressed
            // elsewhere. CallbackName is compared as a whole string, so only the exact method
            // name, case aside, takes part in the duplicate check in GetAllFeatures.
            features.Add(new FeatureInfo { Name = "加密工作表", Group = "工作表/簿", Description = "对工作表进行密码保护，支持批量加密", CallbackName = "OnProtectSheetButtonPressed", Keywords = new[] { "加密", "保护", "密码", "工作表保护" } });
            features.Add(new FeatureInfo { Name = "解密工作表", Group = "工作表/簿", Description = "解除工作表的密码保护，支持批量解密", CallbackName = "OnUnprotectSheetButtonPressed", Keywords = new[] { "解密", "取消保护", "密码", "工作表保护" } });
            features.Add(new FeatureInfo { Name = "破解工作表密码", Group = "工作表/簿", Description = "在不知道密码的情况下移除工作表保护，仅支持.xlsx/.xlsm", CallbackName = "OnCrackSheetPasswordPressed", Keywords = new[] { "破解", "密码", "工作表保护", "移除保护" } });
            features.Add(new FeatureInfo { Name = "深度隐藏工作表", Group = "工作表/簿", Description = "将工作表设置为深度隐藏，只能通过插件或VBA取消隐藏", CallbackName = "OnHideSheetButtonPressed", Keywords = new[] { "深度隐藏", "隐藏", "工作表", "SheetVeryHidden" } });
            features.Add(new FeatureInfo { Name = "取消深度隐藏", Group = "工作表/簿", Description = "列出所有深度隐藏的工作表并恢复为可见状态", CallbackName = "OnUnhideSheetButtonPressed", Keywords = new[] { "取消隐藏", "深度隐藏", "恢复", "显示" } });
            // 拆分工作表 and 拆分工作簿 further down share the keywords 拆分 and 按列-style wording, but they
            // are separate entries with separate callbacks.
            features.Add(new FeatureInfo { Name = "拆分工作表", Group = "工作表/簿", Description = "按指定列的值拆分为多个工作表", CallbackName = "OnSplitWorksheetByColumnPressed", Keywords = new[] { "拆分", "工作表", "按列", "分列" } });
            features.Add(new FeatureInfo { Name = "合并多工作表数据", Group = "工作表/簿", Description = "选择当前工作簿中的多个工作表，将数据合并到一个新工作表中", CallbackName = "OnMergeMultiSheetDataPressed", Keywords = new[] { "合并", "工作表", "多表合并", "汇总" } });
            features.Add(new FeatureInfo { Name = "工作表改名", Group = "工作表/簿", Description = "批量重命名工作表", CallbackName = "OnRenameSheetPressed", Keywords = new[] { "改名", "重命名", "工作表名称" } });
            features.Add(new FeatureInfo { Name = "拆分工作簿", Group = "工作表/簿", Description = "按指定列的值拆分为多个独立工作簿文件", CallbackName = "OnSplitWorkbookByColumnPressed", Keywords = new[] { "拆分", "工作簿", "分文件", "导出" } });
            features.Add(new FeatureInfo { Name = "合并多工作簿数据", Group = "工作表/簿", Description = "选择文件夹，汇总文件夹内所有工作簿的数据到一个工作表", CallbackName = "OnMergeMultiWorkbookDataPressed", Keywords = new[] { "合并", "工作簿", "多文件", "汇总" } });
            features.Add(new FeatureInfo { Name = "批量打印", Group = "工作表/簿", Description = "批量打印多个工作表或工作簿", CallbackName = "OnBatchPrintPressed", Keywords = new[] { "打印", "批量", "工作表", "工作簿" } });
            features.Add(new FeatureInfo { Name = "指定电脑显示公式", Group = "工作表/簿", Description = "设置仅授权电脑名称可查看和编辑公式，其他电脑打开时公式转为数值可自由编辑且不弹窗", CallbackName = "OnFormulaByComputerPressed", Keywords = new[] { "公式", "电脑", "显示公式", "隐藏公式", "授权", "机器名" } });

            // ===== 文本与格式转换 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "字母大小写转换", Group = "文本与格式转换", Description = "对选区中的英文单词执行大写、小写及首字母大写转换", CallbackName = "OnConvertCasePressed", Keywords = new[] { "字母", "大小写", "英文", "转换", "大写", "小写" } });
            features.Add(new FeatureInfo { Name = "金额大小写转换", Group = "文本与格式转换", Description = "将表示人民币的数值金额转换为中文大写金额", CallbackName = "OnConvertAmountPressed", Keywords = new[] { "金额", "大写", "人民币", "中文" } });
            features.Add(new FeatureInfo { Name = "加密/解密", Group = "文本与格式转换", Description = "对选区的字符加密或者解密，支持密码保护", CallbackName = "OnEncryptDecryptPressed", Keywords = new[] { "加密", "解密", "密码", "文本" } });
            features.Add(new FeatureInfo { Name = "身份证号处理", Group = "文本与格式转换", Description = "根据身份证号计算年龄、性别、籍贯、掩码", CallbackName = "OnIdCardButtonPressed", Keywords = new[] { "身份证", "年龄", "性别", "籍贯", "掩码" } });
            features.Add(new FeatureInfo { Name = "文本处理", Group = "文本与格式转换", Description = "文本批量处理工具，包含提取、替换、拆分等", CallbackName = "OnTextProcessPressed", Keywords = new[] { "文本", "处理", "提取", "替换", "拆分" } });

            // ===== 计算与公式 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "向上求和", Group = "计算与公式", Description = "在选区的空白单元格中批量生成公式，对上方的值求和", CallbackName = "OnSumAbovePressed", Keywords = new[] { "求和", "向上", "公式", "SUM" } });
            features.Add(new FeatureInfo { Name = "向下求和", Group = "计算与公式", Description = "在选区的空白单元格中批量生成公式，对下方的值求和", CallbackName = "OnSumBelowPressed", Keywords = new[] { "求和", "向下", "公式", "SUM" } });
            features.Add(new FeatureInfo { Name = "多条件统计", Group = "计算与公式", Description = "按多个条件进行计数、求和、平均等统计", CallbackName = "OnMultiConditionStatPressed", Keywords = new[] { "多条件", "统计", "计数", "求和", "SUMIF", "COUNTIF" } });
            // Although it sits under the 计算与公式 heading, this entry and the ones after it through
            // 凑数 have the Group 数据统计与核对, so the heading and the group differ here.
            features.Add(new FeatureInfo { Name = "按颜色统计", Group = "数据统计与核对", Description = "按单元格背景颜色进行求和、计数、平均值、最大值、最小值统计", CallbackName = "OnCountByColorPressed", Keywords = new[] { "颜色", "统计", "求和", "计数", "背景色" } });
            features.Add(new FeatureInfo { Name = "隔行标记", Group = "数据统计与核对", Description = "隔行交替填充背景色或按项目分组标记，支持自定义间隔参数", CallbackName = "OnAlternateRowPressed", Keywords = new[] { "隔行", "交替", "斑马纹", "分组", "间隔" } });
            features.Add(new FeatureInfo { Name = "编号", Group = "数据统计与核对", Description = "相同内容编号相同，不同内容递增（从1开始）", CallbackName = "OnNumberingPressed", Keywords = new[] { "编号", "序号", "分类编号", "递增" } });
            features.Add(new FeatureInfo { Name = "对账", Group = "数据统计与核对", Description = "两列数据对账核对，快速找出差异", CallbackName = "OnReconciliationPressed", Keywords = new[] { "对账", "核对", "差异", "比较" } });
            features.Add(new FeatureInfo { Name = "提醒", Group = "数据统计与核对", Description = "设置单元格提醒，到期自动提醒", CallbackName = "OnReminderPressed", Keywords = new[] { "提醒", "到期", "通知", "预警" } });
            features.Add(new FeatureInfo { Name = "嵌入", Group = "数据统计与核对", Description = "批量在数据中指定位置添加自定义内容（前缀/后缀/中间）", CallbackName = "OnEmbedPressed", Keywords = new[] { "嵌入", "插入", "前缀", "后缀", "添加" } });
            features.Add(new FeatureInfo { Name = "删除", Group = "数据统计与核对", Description = "按条件删除行、列、内容", CallbackName = "OnDeletePressed", Keywords = new[] { "删除", "行", "列", "条件删除" } });
            features.Add(new FeatureInfo { Name = "凑数", Group = "数据统计与核对", Description = "选择数值区域，输入目标值，自动计算并列出总和等于或最接近目标值的所有组合", CallbackName = "OnNumberCrunchPressed", Keywords = new[] { "凑数", "目标值", "组合", "Solver", "规划求解" } });

            // ===== 辅助与扩展工具 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "环境设置", Group = "辅助与扩展工具", Description = "设置网格线、分页符、状态栏、滚动条、公式、零值、标签、功能区、批注、图形对象等显示选项", CallbackName = "OnEnvSettingsButtonPressed", Keywords = new[] { "环境", "设置", "显示", "网格线", "分页符" } });
            features.Add(new FeatureInfo { Name = "阅读模式", Group = "辅助与扩展工具", Description = "开启/关闭阅读模式，点击单元格后行列高亮显示，可自定义高亮颜色", CallbackName = "OnReadingModePressed", Keywords = new[] { "阅读模式", "高亮", "行列高亮", "聚光灯" } });
            features.Add(new FeatureInfo { Name = "AI写公式", Group = "辅助与扩展工具", Description = "使用AI自动生成Excel公式", CallbackName = "OnAIFormulaPressed", Keywords = new[] { "AI", "公式", "人工智能", "自动生成" } });
            features.Add(new FeatureInfo { Name = "多项查找替换", Group = "辅助与扩展工具", Description = "支持多项内容同时查找、替换、追加后缀、添加批注、查找复制，支持多对多替换模式", CallbackName = "OnFindReplaceButtonPressed", Keywords = new[] { "查找", "替换", "多项", "批量替换" } });
            features.Add(new FeatureInfo { Name = "多条件查询", Group = "辅助与扩展工具", Description = "按多个条件进行数据查询筛选", CallbackName = "OnMultiConditionSearchPressed", Keywords = new[] { "查询", "多条件", "筛选", "搜索" } });
            features.Add(new FeatureInfo { Name = "固定行数分页打印", Group = "辅助与扩展工具", Description = "设置每页打印的行数，自动在工作表中插入分页符", CallbackName = "OnFixedRowPrintPressed", Keywords = new[] { "分页", "打印", "固定行数", "分页符" } });
            // The keywords 打印 and 分页 also appear on 固定行数分页打印 and 分栏打印, so these three print
            // entries overlap in keywords while keeping distinct callbacks.
            features.Add(new FeatureInfo { Name = "合并单元格打印排版", Group = "辅助与扩展工具", Description = "自动拆分跨页合并单元格，确保打印时完整显示、边框无缺口、数据不丢失，支持恢复原状", CallbackName = "OnMergePrintLayoutPressed", Keywords = new[] { "合并单元格", "打印", "排版", "跨页", "分页", "边框" } });
            features.Add(new FeatureInfo { Name = "分栏打印", Group = "辅助与扩展工具", Description = "将表格数据按多栏式排版打印，类似Word的分栏功能。支持自定义栏数、每栏列数、每页行数等", CallbackName = "OnColumnPrintPressed", Keywords = new[] { "分栏", "打印", "多栏", "排版", "栏数", "分页" } });
            features.Add(new FeatureInfo { Name = "制作工资条", Group = "辅助与扩展工具", Description = "设置表头行数和间隔行高度，将工资表自动转换为工资条格式", CallbackName = "OnSalarySlipPressed", Keywords = new[] { "工资条", "工资", "薪资", "工资表" } });
            features.Add(new FeatureInfo { Name = "记录日志", Group = "辅助与扩展工具", Description = "记录单元格修改历史，支持回溯", CallbackName = "OnChangeLogPressed", Keywords = new[] { "日志", "记录", "修改历史", "版本" } });
            features.Add(new FeatureInfo { Name = "Excel数据批量填充Word", Group = "辅助与扩展工具", Description = "将Excel数据批量填充到Word模板生成文档", CallbackName = "OnWordFillPressed", Keywords = new[] { "Word", "填充", "批量", "邮件合并", "模板" } });
            features.Add(new FeatureInfo { Name = "按名称插入图片", Group = "辅助与扩展工具", Description = "根据单元格内容批量匹配并插入对应图片", CallbackName = "OnInsertImageByNamePressed", Keywords = new[] { "图片", "插入", "按名称", "批量" } });
            features.Add(new FeatureInfo { Name = "批量新建", Group = "辅助与扩展工具", Description = "批量新建文件夹或文件", CallbackName = "OnBatchCreatePressed", Keywords = new[] { "批量", "新建", "文件夹", "文件" } });
            features.Add(new FeatureInfo { Name = "批量重命名", Group = "辅助与扩展工具", Description = "批量重命名文件，支持多种规则", CallbackName = "OnBatchRenamePressed", Keywords = new[] { "重命名", "批量", "文件", "改名" } });
            features.Add(new FeatureInfo { Name = "文件信息管理", Group = "辅助与扩展工具", Description = "管理文件属性、批量修改文件信息", CallbackName = "OnFileInfoPressed", Keywords = new[] { "文件", "信息", "属性", "批量" } });

            // The blank line above separates nothing logically; this entry still belongs to
            // 辅助与扩展工具 by its own Group value.
            features.Add(new FeatureInfo { Name = "批量生成二维码", Group = "辅助与扩展工具", Description = "批量生成二维码，支持自定义内容和大小", CallbackName = "OnQRCodeBatchPressed", Keywords = new[] { "二维码", "QR", "批量", "生成" } });

            // ===== PDF工具 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "Excel批量转PDF", Group = "PDF工具", Description = "批量将Excel文件转换为PDF格式", CallbackName = "OnExcelToPDFPressed", Keywords = new[] { "PDF", "Excel转PDF", "批量", "转换" } });
            features.Add(new FeatureInfo { Name = "PDF合并", Group = "PDF工具", Description = "将多个PDF文件合并为一个PDF", CallbackName = "OnPDFMergePressed", Keywords = new[] { "PDF", "合并", "合并PDF" } });
            features.Add(new FeatureInfo { Name = "PDF拆分", Group = "PDF工具", Description = "将一个PDF文件拆分为多个PDF", CallbackName = "OnPDFSplitPressed", Keywords = new[] { "PDF", "拆分", "分割" } });
            features.Add(new FeatureInfo { Name = "PDF转图片", Group = "PDF工具", Description = "将PDF页面转换为图片格式", CallbackName = "OnPDFToImagePressed", Keywords = new[] { "PDF", "图片", "转换", "截图" } });
            features.Add(new FeatureInfo { Name = "PDF编辑", Group = "PDF工具", Description = "PDF文件编辑功能，支持页面操作和内容修改", CallbackName = "OnPDFEditPressed", Keywords = new[] { "PDF", "编辑", "修改", "页面" } });
            // This entry sits under the PDF heading, but its Group is 单元格, as is the next entry's.
            // The entries after that, through 汇率查询, use 计算与公式. The PDF工具 group ends with PDF编辑.
            features.Add(new FeatureInfo { Name = "单位转换", Group = "单元格", Description = "各种单位之间的换算转换", CallbackName = "OnUnitConvertPressed", Keywords = new[] { "单位", "转换", "换算" } });
            features.Add(new FeatureInfo { Name = "批量填充空单元格", Group = "单元格", Description = "批量填充空单元格为指定值或上方/左方内容", CallbackName = "OnFillEmptyCellsPressed", Keywords = new[] { "填充", "空单元格", "批量", "空白" } });
            // The initializer only spans two lines; the record has the same five properties as
            // every other entry. Description text such as 内嵌中国现行税率表 is data only, and no tax table
            // is held here.
            features.Add(new FeatureInfo { Name = "个税计算器", Group = "计算与公式", Description = "工资个税、年终奖个税计算及对比，内嵌中国现行税率表",
                CallbackName = "OnTaxCalcPressed", Keywords = new[] { "个税", "个人所得税", "工资", "年终奖", "税率" } });
            features.Add(new FeatureInfo { Name = "贷款计算", Group = "计算与公式", Description = "支持等额本金、等额本息、等本等息、逐笔还息、一次性还本付息五种计算方法，可视化对比方案",
                CallbackName = "OnLoanCalcPressed", Keywords = new[] { "贷款", "房贷", "等额本金", "等额本息", "利息", "还款" } });
            // The count of twenty-three indicators in Description is literal text. It is not
            // computed or checked against anything in this file.
            features.Add(new FeatureInfo { Name = "财务指标比率分析", Group = "计算与公式", Description = "输入财务数据，自动计算偿债能力、营运能力、盈利能力、发展能力四大类共23项财务指标比率",
                CallbackName = "OnFinancialRatioPressed", Keywords = new[] { "财务", "指标", "比率", "分析", "偿债", "盈利", "营运" } });
            // Figures such as 30余种 in Description are plain text; no currency list or rate lookup
            // exists in this file.
            features.Add(new FeatureInfo { Name = "汇率查询", Group = "计算与公式", Description = "支持30余种常见货币汇率换算，可互换、自动计算、一键写入Excel",
                CallbackName = "OnExchangeRatePressed", Keywords = new[] { "汇率", "货币", "换算", "外汇" } });

            // ===== VIP会员 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "微信公众号及软件更新", Group = "VIP会员", Description = "扫码关注公众号，及时获取软件更新", CallbackName = "OnGzhQRPressed", Keywords = new[] { "公众号", "微信", "更新", "二维码" } });
            features.Add(new FeatureInfo { Name = "各功能操作视频", Group = "VIP会员", Description = "扫码关注视频号，查看DZY办公方舟合集操作说明", CallbackName = "OnVideoGuidePressed", Keywords = new[] { "视频", "教程", "操作", "视频号" } });
            // This entry is registered like any other. No access rule is applied here, so VIP
            // entries are listed alongside all the others.
            features.Add(new FeatureInfo { Name = "VIP激活", Group = "VIP会员", Description = "输入激活码解锁VIP功能", CallbackName = "OnVIPActivatePressed", Keywords = new[] { "VIP", "激活", "会员", "注册" } });

            // ===== 备忘录 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "备忘录", Group = "备忘录", Description = "按日期记录备忘录，支持设置提醒时间，到达时间自动弹窗提醒，支持导入导出备份", CallbackName = "OnMemoPressed", Keywords = new[] { "备忘录", "提醒", "记事", "待办", "闹钟" } });

            // ===== 复选框 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "复选框", Group = "辅助与扩展工具", Description = "在所选单元格区域内批量插入复选框控件，支持自定义名称和尺寸设置，以及勾选状态统计", CallbackName = "OnInsertCheckboxPressed", Keywords = new[] { "复选框", "勾选", "Checkbox", "插入复选框", "复选框统计" } });

            // ===== 数据验证一次多选 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "数据验证一次多选", Group = "单元格", Description = "读取已有数据验证的下拉选项，一次性选择多个值填入单元格", CallbackName = "OnValidationMultiSelectPressed", Keywords = new[] { "数据验证", "多选", "下拉", "下拉列表", "验证", "一次多选" } });

            // ===== SQL工具 (需手动维护) =====
            features.Add(new FeatureInfo { Name = "数据库连接配置", Group = "SQL工具", Description = "新建/编辑/删除数据库连接，支持SQLite/MySQL/SQL Server/Oracle/Access/CSV|TXT六种数据源", CallbackName = "OnSqlConnConfigPressed", Keywords = new[] { "数据库", "连接", "配置", "SQLite", "MySQL", "SQL Server", "Oracle", "Access", "CSV", "TXT", "文本", "文件夹", "测试连接" } });
            features.Add(new FeatureInfo { Name = "SQL查询", Group = "SQL工具", Description = "连接数据库执行SQL查询，结果一键写入Excel", CallbackName = "OnSqlQueryPressed", Keywords = new[] { "SQL", "查询", "数据库", "执行SQL", "SELECT" } });
            features.Add(new FeatureInfo { Name = "SQLite浏览器", Group = "SQL工具", Description = "打开本地SQLite数据库文件，浏览表结构和数据", CallbackName = "OnSqliteBrowserPressed", Keywords = new[] { "SQLite", "浏览", "数据库", "DB文件" } });
            // A keyword may contain spaces, as CREATE TABLE does here and SQL Server does in the
            // connection entry above; each array element stays one keyword string.
            features.Add(new FeatureInfo { Name = "Excel选区转SQL", Group = "SQL工具", Description = "将Excel选区数据生成CREATE TABLE、INSERT等SQL语句", CallbackName = "OnExcelToSqlPressed", Keywords = new[] { "SQL", "INSERT", "CREATE TABLE", "Excel转SQL", "选区" } });

            // A new list is built on each call, so GetAllFeatures can append scanned entries to it
            // without those entries piling up across calls.
            return features;
        }

        /// <summary>
        /// 获取所有功能（手动注册 + 自动扫描有 RENRIFENFeature 特性的方法）
        /// </summary>
        public static List<FeatureInfo> GetAllFeatures(Type ribbonType = null)
        {
            // Worked example: with no ribbon type, the result is the manual list only. With a
            // ribbon type that has one attributed method not named in the manual list, the result
            // is the manual entries followed by that one scanned entry.
            var features = GetAllFeaturesInternal();

            // A null ribbonType skips reflection entirely. A type that has no attributed instance
            // methods yields the same list as passing null.
            if (ribbonType != null)
            {
                // The empty catch swallows every exception from reflection. Entries appended
                // before a failure stay in the list, the remaining methods are not scanned, and
                // the caller gets a partial list with no sign of the error.
                try
                {
                    // Manual entries take precedence. Any ribbon method whose name matches a
                    // manual CallbackName, ignoring case, is skipped even if it carries the
                    // attribute. So "onmergebuttonpressed" with [RENRIFENFeature] would still not
                    // produce a second "合并相同单元格" entry, and the attribute's Name, Group and
                    // Keywords for that method are never used.
                    var manualSet = new HashSet<string>(
                        features.Select(f => f.CallbackName),
                        StringComparer.OrdinalIgnoreCase);

                    // Only instance methods, public and non-public, are scanned; static methods
                    // are skipped even when they carry the attribute. Reflection does not
                    // guarantee method order, so scanned entries follow the manual ones in
                    // whatever order GetMethods yields them.
                    foreach (var m in ribbonType.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        // The generic GetCustomAttribute throws AmbiguousMatchException when a
                        // method carries more than one RENRIFENFeatureAttribute. That exception
                        // ends the whole scan through the catch above.
                        var attr = m.GetCustomAttribute<RENRIFENFeatureAttribute>();
                        // Scanned names are never added to manualSet, so the check only guards
                        // against manual entries. Two attributed overloads both named OnFooPressed
                        // pass it twice and give two entries with the same CallbackName.
                        if (attr != null && !manualSet.Contains(m.Name))
                        {
                            // Name, Group, Description and Keywords are copied straight from the
                            // attribute with no defaulting, so a null there stays null in the
                            // entry. CallbackName is the reflected method name with its exact
                            // case.
                            features.Add(new FeatureInfo
                            {
                                Name = attr.Name,
                                Group = attr.Group,
                                Description = attr.Description,
                                CallbackName = m.Name,
                                Keywords = attr.Keywords
                            });
                        }
                    }
                }
                catch { }
            }

            // Manual entries come first in their written order, followed by any scanned entries
            // that were added before the scan ended or failed.
            return features;
        }

    }
}
