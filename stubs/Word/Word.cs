using System;
namespace Microsoft.Office.Interop.Word {
public interface Application {}
public interface Documents {}
public interface Document {}
public interface Range {}
public interface Selection {}
public interface Find {}
public interface Replacement {}
public interface Paragraphs {}
public interface Paragraph {}
public interface ParagraphFormat {}
public interface Font {}
public interface Tables {}
public interface Table {}
public interface Rows {}
public interface Row {}
public interface Columns {}
public interface Column {}
public interface Cells {}
public interface Cell {}
public interface Borders {}
public interface Border {}
public interface Shading {}
public interface InlineShapes {}
public interface InlineShape {}
public interface Shapes {}
public interface Shape {}
public interface ShapeRange {}
public interface WrapFormat {}
public interface FillFormat {}
public interface ColorFormat {}
public interface Sections {}
public interface Section {}
public interface PageSetup {}
public interface HeadersFooters {}
public interface HeaderFooter {}
public interface PageNumbers {}
public interface Fields {}
public interface Field {}
public interface Comments {}
public interface Comment {}
public interface Bookmarks {}
public interface Bookmark {}
public interface ListFormat {}
public interface Words {}
public interface TablesOfContents {}
public interface TableOfContents {}
public interface Window {}
public interface Dialogs {}
public interface Dialog {}
public enum WdAlertLevel { }
public enum WdAutoFitBehavior { }
public enum WdBorderType { }
public enum WdBreakType { }
public enum WdCellVerticalAlignment { }
public enum WdCollapseDirection { }
public enum WdColor { }
public enum WdColorIndex { }
public enum WdFieldType { }
public enum WdFindWrap { }
public enum WdGoToDirection { }
public enum WdGoToItem { }
public enum WdHeaderFooterIndex { }
public enum WdInformation { }
public enum WdInlineShapeType { }
public enum WdLineStyle { }
public enum WdLineWidth { }
public enum WdListType { }
public enum WdOrientation { }
public enum WdOutlineLevel { }
public enum WdPageNumberAlignment { }
public enum WdPageNumberStyle { }
public enum WdParagraphAlignment { }
public enum WdProtectionType { }
public enum WdReplace { }
public enum WdRowAlignment { }
public enum WdSaveFormat { }
public enum WdSectionStart { }
public enum WdSelectionType { }
public enum WdStatistic { }
public enum WdUnderline { }
public enum WdUnits { }
public enum WdWordDialog { }
public enum WdWrapType { }
public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);
}
