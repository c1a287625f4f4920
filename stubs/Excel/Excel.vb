' Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): the types, members and enums
' the add-ins call, as COM-style interfaces (so C# callers may use indexed properties and omit optional
' arguments) with CoClass/implementing classes in this assembly. Workbooks, sheets and cells are held by
' ClosedXML; printing, windows and dialogs are plain stand-ins. Enum members keep Excel's numbers.
Imports System.Runtime.InteropServices
Imports System.Runtime.CompilerServices
Imports System.Text.RegularExpressions
Imports ClosedXML.Excel
Imports WF = System.Windows.Forms

Namespace Microsoft.Office.Interop.Excel

    ''' <summary>
    ''' Declares what callers compile against: the delegate signatures of the application events
    ''' that ApplicationClass raises, one COM-attributed interface per Excel object, and the enums.
    ''' Each interface is implemented by a matching class such as WorkbookImpl or RangeImpl, and no
    ''' behaviour lives here except RangeIndexer. Its indexer hands both arguments unchanged to the
    ''' function it was built with. Optional parameters default to Nothing. So an argument a caller
    ''' leaves out reaches the implementations as Nothing, not as Type.Missing as with the interop
    ''' assembly.
    ''' </summary>
    Public Delegate Sub AppEvents_SheetSelectionChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetBeforeDoubleClickEventHandler(Sh As Object, Target As Range, ByRef Cancel As Boolean)
    Public Delegate Sub AppEvents_WorkbookOpenEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_NewWorkbookEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_WorkbookActivateEventHandler(Wb As Workbook)
    Public Delegate Sub AppEvents_WorkbookBeforeSaveEventHandler(Wb As Workbook, SaveAsUI As Boolean, ByRef Cancel As Boolean)
    Public Delegate Sub AppEvents_WorkbookAfterSaveEventHandler(Wb As Workbook, Success As Boolean)
    Public Delegate Sub AppEvents_WorkbookBeforeCloseEventHandler(Wb As Workbook, ByRef Cancel As Boolean)
    Public Delegate Sub AppEvents_SheetActivateEventHandler(Sh As Object)
    Public Delegate Sub AppEvents_WindowActivateEventHandler(Wb As Workbook, Wn As Window)

    ' Range(...) on the application and on sheets is a property returning an indexer object, with a get_Range
    ' method beside it in the base interface: both call forms compile, and both still bind under Mono when
    ' the arguments are dynamic (ws.Range[ws.Cells[1, 1], ws.Cells[2, 2]]), which indexed properties don't.
    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a1e")>
    Public Interface _Application
        Function get_Range(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
    End Interface
    ''' <summary>
    ''' With CoClass, C# accepts new Application(), which here constructs the in-process
    ''' ApplicationClass. With the interop assembly, the same call starts Excel through COM.
    ''' </summary>
    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a01"), CoClass(GetType(ApplicationClass))>
    Public Interface Application
        Inherits _Application
        ReadOnly Property Workbooks As Workbooks
        ReadOnly Property ActiveWorkbook As Workbook
        ReadOnly Property ActiveSheet As Worksheet
        ReadOnly Property ActiveCell As Range
        ReadOnly Property Selection As Range
        ReadOnly Property ActiveWindow As Window
        ReadOnly Property Worksheets As Sheets
        ReadOnly Property Sheets As Sheets
        ReadOnly Property Range As RangeIndexer
        ReadOnly Property Dialogs As Dialogs
        Property ScreenUpdating As Boolean
        Property DisplayAlerts As Boolean
        Property EnableEvents As Boolean
        Property Visible As Boolean
        Property DisplayFormulaBar As Boolean
        Property DisplayStatusBar As Boolean
        Property Calculation As XlCalculation
        Property CutCopyMode As XlCutCopyMode
        Property DisplayCommentIndicator As XlCommentDisplayMode
        ReadOnly Property Hwnd As Integer
        Function Evaluate(Name As Object) As <Dynamic> Object
        Function InputBox(Prompt As String, Optional Title As Object = Nothing, Optional [Default] As Object = Nothing, Optional Left As Object = Nothing, Optional Top As Object = Nothing, Optional HelpFile As Object = Nothing, Optional HelpContextID As Object = Nothing, Optional Type As Object = Nothing) As <Dynamic> Object
        Sub Quit()
        Event SheetSelectionChange As AppEvents_SheetSelectionChangeEventHandler
        Event SheetChange As AppEvents_SheetChangeEventHandler
        Event SheetBeforeDoubleClick As AppEvents_SheetBeforeDoubleClickEventHandler
        Event WorkbookOpen As AppEvents_WorkbookOpenEventHandler
        Event NewWorkbook As AppEvents_NewWorkbookEventHandler
        Event WorkbookActivate As AppEvents_WorkbookActivateEventHandler
        Event WorkbookBeforeSave As AppEvents_WorkbookBeforeSaveEventHandler
        Event WorkbookAfterSave As AppEvents_WorkbookAfterSaveEventHandler
        Event WorkbookBeforeClose As AppEvents_WorkbookBeforeCloseEventHandler
        Event SheetActivate As AppEvents_SheetActivateEventHandler
        Event WindowActivate As AppEvents_WindowActivateEventHandler
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a02")>
    Public Interface Workbooks
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Object) As Workbook
        Function Open(Filename As String, Optional UpdateLinks As Object = Nothing, Optional [ReadOnly] As Object = Nothing, Optional Format As Object = Nothing, Optional Password As Object = Nothing, Optional WriteResPassword As Object = Nothing, Optional IgnoreReadOnlyRecommended As Object = Nothing, Optional Origin As Object = Nothing, Optional Delimiter As Object = Nothing, Optional Editable As Object = Nothing, Optional Notify As Object = Nothing, Optional Converter As Object = Nothing, Optional AddToMru As Object = Nothing, Optional Local As Object = Nothing, Optional CorruptLoad As Object = Nothing) As Workbook
        Function Add(Optional Template As Object = Nothing) As Workbook
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a03")>
    Public Interface _Workbook
        ReadOnly Property Application As Application
        ReadOnly Property Name As String
        ReadOnly Property FullName As String
        ReadOnly Property Path As String
        ReadOnly Property Worksheets As Sheets
        ReadOnly Property Sheets As Sheets
        ReadOnly Property ActiveSheet As Worksheet
        ReadOnly Property Names As Names
        ReadOnly Property CustomDocumentProperties As <Dynamic> Object
        Property Saved As Boolean
        Sub Activate()
        Sub Save()
        Sub SaveAs(Optional Filename As Object = Nothing, Optional FileFormat As Object = Nothing, Optional Password As Object = Nothing, Optional WriteResPassword As Object = Nothing, Optional ReadOnlyRecommended As Object = Nothing, Optional CreateBackup As Object = Nothing, Optional AccessMode As XlSaveAsAccessMode = XlSaveAsAccessMode.xlNoChange, Optional ConflictResolution As Object = Nothing, Optional AddToMru As Object = Nothing, Optional TextCodepage As Object = Nothing, Optional TextVisualLayout As Object = Nothing, Optional Local As Object = Nothing)
        Sub Close(Optional SaveChanges As Object = Nothing, Optional Filename As Object = Nothing, Optional RouteWorkbook As Object = Nothing)
        Sub PrintOutEx(Optional From As Object = Nothing, Optional [To] As Object = Nothing, Optional Copies As Object = Nothing, Optional Preview As Object = Nothing, Optional ActivePrinter As Object = Nothing, Optional PrintToFile As Object = Nothing, Optional Collate As Object = Nothing, Optional PrToFileName As Object = Nothing, Optional IgnorePrintAreas As Object = Nothing)
    End Interface
    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a04")>
    Public Interface Workbook
        Inherits _Workbook
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a05")>
    Public Interface Sheets
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Object) As Worksheet
        Function Add(Optional Before As Object = Nothing, Optional After As Object = Nothing, Optional Count As Object = Nothing, Optional Type As Object = Nothing) As Worksheet
        Sub PrintOutEx(Optional From As Object = Nothing, Optional [To] As Object = Nothing, Optional Copies As Object = Nothing, Optional Preview As Object = Nothing, Optional ActivePrinter As Object = Nothing, Optional PrintToFile As Object = Nothing, Optional Collate As Object = Nothing, Optional PrToFileName As Object = Nothing, Optional IgnorePrintAreas As Object = Nothing)
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a06")>
    Public Interface _Worksheet
        ReadOnly Property Application As Application
        <Dynamic> ReadOnly Property Parent As <Dynamic> Object
        Property Name As String
        ReadOnly Property Index As Integer
        Property Visible As XlSheetVisibility
        ReadOnly Property Cells As Range
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property UsedRange As Range
        Function get_Range(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
        ReadOnly Property PageSetup As PageSetup
        ReadOnly Property Shapes As Shapes
        ReadOnly Property Comments As Comments
        ReadOnly Property Hyperlinks As Hyperlinks
        ReadOnly Property HPageBreaks As HPageBreaks
        ReadOnly Property AutoFilter As AutoFilter
        Property AutoFilterMode As Boolean
        Property DisplayPageBreaks As Boolean
        Sub Activate()
        Sub Delete()
        Sub PrintPreview(Optional EnableChanges As Object = Nothing)
    End Interface
    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a07")>
    Public Interface Worksheet
        Inherits _Worksheet
        ReadOnly Property Range As RangeIndexer
    End Interface

    ''' <summary>What ws.Range / app.Range give: indexed by an address or two corners.</summary>
    Public Class RangeIndexer
        Private ReadOnly F As Func(Of Object, Object, Range)
        Friend Sub New(f As Func(Of Object, Object, Range))
            Me.F = f
        End Sub
        Default Public ReadOnly Property Item(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range
            Get
                ' In the interop assembly Range[...] is an indexed COM property. Here it is an
                ' ordinary default property, so each read calls the wrapped function again with
                ' Cell2 as Nothing when it is left out.
                Return F(Cell1, Cell2)
            End Get
        End Property
    End Class

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a08")>
    Public Interface Range
        Inherits IEnumerable
        ReadOnly Property Application As Application
        ReadOnly Property Worksheet As Worksheet
        <Dynamic> Default Property Item(RowIndex As Object, Optional ColumnIndex As Object = Nothing) As <Dynamic> Object
        <Dynamic> Property Value(Optional RangeValueDataType As Object = Nothing) As <Dynamic> Object
        <Dynamic> Property Value2 As <Dynamic> Object
        <Dynamic> Property Formula As <Dynamic> Object
        <Dynamic> ReadOnly Property Text As <Dynamic> Object
        <Dynamic> Property NumberFormat As <Dynamic> Object
        <Dynamic> ReadOnly Property HasFormula As <Dynamic> Object
        ReadOnly Property Row As Integer
        ReadOnly Property Column As Integer
        ReadOnly Property Count As Integer
        ReadOnly Property Cells As Range
        ReadOnly Property Rows As Range
        ReadOnly Property Columns As Range
        ReadOnly Property EntireColumn As Range
        ReadOnly Property EntireRow As Range
        ReadOnly Property MergeArea As Range
        ReadOnly Property Areas As Areas
        ReadOnly Property Address(Optional RowAbsolute As Object = Nothing, Optional ColumnAbsolute As Object = Nothing, Optional ReferenceStyle As XlReferenceStyle = XlReferenceStyle.xlA1, Optional External As Object = Nothing, Optional RelativeTo As Object = Nothing) As String
        ReadOnly Property Resize(Optional RowSize As Object = Nothing, Optional ColumnSize As Object = Nothing) As Range
        ReadOnly Property Offset(Optional RowOffset As Object = Nothing, Optional ColumnOffset As Object = Nothing) As Range
        ReadOnly Property [End](Direction As XlDirection) As Range
        ReadOnly Property Font As Font
        ReadOnly Property Interior As Interior
        ReadOnly Property Borders As Borders
        ReadOnly Property Validation As Validation
        ReadOnly Property FormatConditions As FormatConditions
        ReadOnly Property Comment As Comment
        <Dynamic> Property HorizontalAlignment As <Dynamic> Object
        <Dynamic> Property VerticalAlignment As <Dynamic> Object
        <Dynamic> Property WrapText As <Dynamic> Object
        <Dynamic> Property MergeCells As <Dynamic> Object
        <Dynamic> Property ColumnWidth As <Dynamic> Object
        <Dynamic> Property RowHeight As <Dynamic> Object
        <Dynamic> ReadOnly Property Left As <Dynamic> Object
        <Dynamic> ReadOnly Property Top As <Dynamic> Object
        <Dynamic> ReadOnly Property Width As <Dynamic> Object
        <Dynamic> ReadOnly Property Height As <Dynamic> Object
        <Dynamic> Property PageBreak As <Dynamic> Object
        Function [Select]() As <Dynamic> Object
        Function Activate() As <Dynamic> Object
        Function Copy(Optional Destination As Object = Nothing) As <Dynamic> Object
        Function PasteSpecial(Optional Paste As XlPasteType = XlPasteType.xlPasteAll, Optional Operation As XlPasteSpecialOperation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, Optional SkipBlanks As Object = Nothing, Optional Transpose As Object = Nothing) As <Dynamic> Object
        Function Insert(Optional Shift As Object = Nothing, Optional CopyOrigin As Object = Nothing) As <Dynamic> Object
        Function Delete(Optional Shift As Object = Nothing) As <Dynamic> Object
        Function Clear() As <Dynamic> Object
        Function ClearContents() As <Dynamic> Object
        Function ClearFormats() As <Dynamic> Object
        Function AutoFit() As <Dynamic> Object
        Function Merge(Optional Across As Object = Nothing) As <Dynamic> Object
        Sub UnMerge()
        Function BorderAround(Optional LineStyle As Object = Nothing, Optional Weight As XlBorderWeight = XlBorderWeight.xlThin, Optional ColorIndex As XlColorIndex = XlColorIndex.xlColorIndexAutomatic, Optional Color As Object = Nothing) As <Dynamic> Object
        Function SpecialCells(Type As XlCellType, Optional Value As Object = Nothing) As Range
        Function AddComment(Optional Text As Object = Nothing) As Comment
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a09")>
    Public Interface Areas
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Integer) As Range
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a0a")>
    Public Interface Font
        <Dynamic> Property Bold As <Dynamic> Object
        <Dynamic> Property Italic As <Dynamic> Object
        <Dynamic> Property Underline As <Dynamic> Object
        <Dynamic> Property Name As <Dynamic> Object
        <Dynamic> Property Size As <Dynamic> Object
        <Dynamic> Property Color As <Dynamic> Object
        <Dynamic> Property ColorIndex As <Dynamic> Object
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a0b")>
    Public Interface Interior
        <Dynamic> Property Color As <Dynamic> Object
        <Dynamic> Property ColorIndex As <Dynamic> Object
        <Dynamic> Property Pattern As <Dynamic> Object
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a0c")>
    Public Interface Borders
        Inherits IEnumerable
        Default ReadOnly Property Item(Index As XlBordersIndex) As Border
        <Dynamic> Property LineStyle As <Dynamic> Object
        <Dynamic> Property Weight As <Dynamic> Object
        <Dynamic> Property Color As <Dynamic> Object
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a0d")>
    Public Interface Border
        <Dynamic> Property LineStyle As <Dynamic> Object
        <Dynamic> Property Weight As <Dynamic> Object
        <Dynamic> Property Color As <Dynamic> Object
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a0e")>
    Public Interface Validation
        ReadOnly Property Type As Integer
        ReadOnly Property Formula1 As String
        ReadOnly Property Formula2 As String
        Property ErrorMessage As String
        Property ErrorTitle As String
        Property InputMessage As String
        Property InputTitle As String
        Property IgnoreBlank As Boolean
        Property InCellDropdown As Boolean
        Property ShowError As Boolean
        Property ShowInput As Boolean
        Sub Add(Type As XlDVType, Optional AlertStyle As Object = Nothing, Optional [Operator] As Object = Nothing, Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing)
        Sub Delete()
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a0f")>
    Public Interface FormatConditions
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Object) As <Dynamic> Object
        Function Add(Type As XlFormatConditionType, Optional [Operator] As Object = Nothing, Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing) As <Dynamic> Object
        Sub Delete()
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a10")>
    Public Interface FormatCondition
        ReadOnly Property Interior As Interior
        ReadOnly Property Font As Font
        Property StopIfTrue As Boolean
        Sub Delete()
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a11")>
    Public Interface Comment
        Function Text(Optional Str As Object = Nothing, Optional Start As Object = Nothing, Optional Overwrite As Object = Nothing) As String
        Property Visible As Boolean
        ReadOnly Property Parent As <Dynamic> Object
        Sub Delete()
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a12")>
    Public Interface Comments
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Integer) As Comment
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a13")>
    Public Interface Hyperlinks
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Add(Anchor As Object, Address As String, Optional SubAddress As Object = Nothing, Optional ScreenTip As Object = Nothing, Optional TextToDisplay As Object = Nothing) As <Dynamic> Object
        Sub Delete()
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a14")>
    Public Interface Names
        Inherits IEnumerable
        ReadOnly Property Count As Integer
        Function Add(Optional Name As Object = Nothing, Optional RefersTo As Object = Nothing, Optional Visible As Object = Nothing, Optional MacroType As Object = Nothing, Optional ShortcutKey As Object = Nothing, Optional Category As Object = Nothing, Optional NameLocal As Object = Nothing, Optional RefersToLocal As Object = Nothing, Optional CategoryLocal As Object = Nothing, Optional RefersToR1C1 As Object = Nothing, Optional RefersToR1C1Local As Object = Nothing) As Name
        Function Item(Optional Index As Object = Nothing, Optional IndexLocal As Object = Nothing, Optional RefersTo As Object = Nothing) As Name
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a15")>
    Public Interface Name
        Property Name As String
        ReadOnly Property RefersTo As <Dynamic> Object
        Sub Delete()
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a16")>
    Public Interface Window
        Property View As XlWindowView
        Property DisplayGridlines As Boolean
        Property DisplayHeadings As Boolean
        Property DisplayZeros As Boolean
        Property DisplayFormulas As Boolean
        Property DisplayWorkbookTabs As Boolean
        Property DisplayHorizontalScrollBar As Boolean
        Property DisplayVerticalScrollBar As Boolean
        ReadOnly Property Hwnd As Integer
        ReadOnly Property SelectedSheets As Sheets
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a17")>
    Public Interface PageSetup
        Property PrintErrors As XlPrintErrors
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a18")>
    Public Interface Shapes
        Inherits IEnumerable
        ReadOnly Property Count As Integer
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a19")>
    Public Interface HPageBreaks
        ReadOnly Property Count As Integer
        Default ReadOnly Property Item(Index As Integer) As HPageBreak
    End Interface
    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a1a")>
    Public Interface HPageBreak
        ReadOnly Property Location As Range
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a1b")>
    Public Interface AutoFilter
    End Interface

    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a1c")>
    Public Interface Dialogs
        Default ReadOnly Property Item(Index As XlBuiltInDialog) As Dialog
    End Interface
    <ComImport, Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1a1d")>
    Public Interface Dialog
        Function Show(Optional Arg1 As Object = Nothing) As Boolean
    End Interface

    Public Enum XlReferenceStyle : xlA1 = 1 : xlR1C1 = -4150 : End Enum
    Public Enum XlLineStyle : xlContinuous = 1 : xlDash = -4115 : xlDot = -4118 : xlDouble = -4119 : xlLineStyleNone = -4142 : End Enum
    Public Enum XlBorderWeight : xlHairline = 1 : xlThin = 2 : xlMedium = -4138 : xlThick = 4 : End Enum
    Public Enum XlHAlign : xlHAlignGeneral = 1 : xlHAlignCenter = -4108 : xlHAlignLeft = -4131 : xlHAlignRight = -4152 : xlHAlignJustify = -4130 : xlHAlignDistributed = -4117 : xlHAlignFill = 5 : xlHAlignCenterAcrossSelection = 7 : End Enum
    Public Enum XlVAlign : xlVAlignTop = -4160 : xlVAlignCenter = -4108 : xlVAlignBottom = -4107 : xlVAlignJustify = -4130 : xlVAlignDistributed = -4117 : End Enum
    Public Enum XlPasteSpecialOperation : xlPasteSpecialOperationNone = -4142 : End Enum
    Public Enum XlPasteType : xlPasteAll = -4104 : xlPasteFormats = -4122 : xlPasteValues = -4163 : xlPasteColumnWidths = 8 : End Enum
    Public Enum XlSheetVisibility : xlSheetVisible = -1 : xlSheetHidden = 0 : xlSheetVeryHidden = 2 : End Enum
    Public Enum XlCalculation : xlCalculationManual = -4135 : xlCalculationAutomatic = -4105 : End Enum
    Public Enum XlBordersIndex : xlEdgeLeft = 7 : xlEdgeTop = 8 : xlEdgeBottom = 9 : xlEdgeRight = 10 : xlInsideVertical = 11 : xlInsideHorizontal = 12 : End Enum
    Public Enum XlWindowView : xlNormalView = 1 : xlPageBreakPreview = 2 : End Enum
    <Flags> Public Enum XlSpecialCellsValue : xlNumbers = 1 : xlTextValues = 2 : xlLogical = 4 : xlErrors = 16 : End Enum
    Public Enum XlCellType : xlCellTypeConstants = 2 : xlCellTypeBlanks = 4 : xlCellTypeFormulas = -4123 : xlCellTypeVisible = 12 : xlCellTypeAllValidation = -4174 : End Enum
    Public Enum XlPrintErrors : xlPrintErrorsDisplayed = 0 : xlPrintErrorsBlank = 1 : End Enum
    Public Enum XlFormatConditionOperator : xlBetween = 1 : End Enum
    Public Enum XlFormatConditionType : xlCellValue = 1 : xlExpression = 2 : End Enum
    Public Enum XlFileFormat : xlOpenXMLWorkbook = 51 : End Enum
    Public Enum XlDVType : xlValidateInputOnly = 0 : xlValidateWholeNumber = 1 : xlValidateDecimal = 2 : xlValidateList = 3 : xlValidateDate = 4 : xlValidateTime = 5 : xlValidateTextLength = 6 : xlValidateCustom = 7 : End Enum
    Public Enum XlDVAlertStyle : xlValidAlertStop = 1 : End Enum
    Public Enum XlSaveAsAccessMode : xlNoChange = 1 : End Enum
    Public Enum XlInsertShiftDirection : xlShiftDown = -4121 : xlShiftToRight = -4161 : End Enum
    Public Enum XlDeleteShiftDirection : xlShiftToLeft = -4159 : xlShiftUp = -4162 : End Enum
    Public Enum XlInsertFormatOrigin : xlFormatFromLeftOrAbove = 0 : End Enum
    Public Enum XlDirection : xlUp = -4162 : xlDown = -4121 : xlToLeft = -4159 : xlToRight = -4161 : End Enum
    Public Enum XlCutCopyMode : xlCopy = 1 : xlCut = 2 : End Enum
    ' xlCommentIndicator: the name the code uses for the indicator-only mode.
    Public Enum XlCommentDisplayMode : xlNoIndicator = 0 : xlCommentIndicator = -1 : xlCommentAndIndicator = 1 : End Enum
    Public Enum XlColorIndex : xlColorIndexAutomatic = -4105 : xlColorIndexNone = -4142 : End Enum
    Public Enum XlSheetType : xlWorksheet = -4167 : End Enum
    Public Enum XlRgbColor : rgbLightSteelBlue = 14599344 : End Enum
    Public Enum XlRangeValueDataType : xlRangeValueDefault = 10 : End Enum
    Public Enum XlPlacement : xlMoveAndSize = 1 : xlMove = 2 : xlFreeFloating = 3 : End Enum
    Public Enum XlPageBreak : xlPageBreakManual = -4135 : xlPageBreakNone = -4142 : End Enum
    Public Enum XlBuiltInDialog : xlDialogSaveAs = 5 : End Enum
End Namespace
