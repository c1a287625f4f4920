' Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel).
Imports System.Runtime.InteropServices
Namespace Microsoft.Office.Interop.Excel
    <ComImport, Guid("58f26102-3151-4787-bb1c-62ed08a7e6a3"), CoClass(GetType(ApplicationClass))> Public Interface Application
    End Interface
    <ComImport, Guid("e4905006-580e-4a15-a5cf-7b0293d3347c")> Public Interface Workbooks
    End Interface
    <ComImport, Guid("066cd511-8aff-4a71-8f10-7bfec8b4bcca")> Public Interface Workbook
    End Interface
    <ComImport, Guid("d530ba20-06c6-406e-b1e2-b09079a90a60")> Public Interface Sheets
    End Interface
    <ComImport, Guid("d49bb775-ca4e-41ab-9627-6d29291396c5")> Public Interface Worksheet
    End Interface
    <ComImport, Guid("e9cd4664-baaa-407e-a61c-cd41ffab4d29")> Public Interface Range
    End Interface
    <ComImport, Guid("30dfd3b1-3d2c-4cf8-92cd-9344dccfbd2f")> Public Interface FormatCondition
    End Interface
    <ComImport, Guid("539ab8ff-18e7-4650-8f00-182806ca2315")> Public Interface FormatConditions
    End Interface
    <ComImport, Guid("d19ed4d4-921c-455d-9a98-57df08a6ec60")> Public Interface Window
    End Interface
    <ComImport, Guid("948eb4a4-e6fc-4208-87c2-6ba248106ef8")> Public Interface Validation
    End Interface
    <ComImport, Guid("f48fb65f-0f51-4d3f-beec-38f727815b21")> Public Interface Name
    End Interface
    <ComImport, Guid("dc0d7f16-c8fa-45e6-b1f8-91510573493d")> Public Interface Interior
    End Interface
    <ComImport, Guid("7649944b-6581-49a2-a966-74df0de2bfe8")> Public Interface Font
    End Interface
    Public Class ApplicationClass
        Implements Application
    End Class
    Public Enum XlReferenceStyle : xlA1 = 1 : xlR1C1 = -4150 : End Enum
    Public Enum XlLineStyle : xlContinuous = 1 : xlLineStyleNone = -4142 : End Enum
    Public Enum XlBorderWeight : xlHairline = 1 : xlThin = 2 : xlMedium = -4138 : xlThick = 4 : End Enum
    Public Enum XlHAlign : xlHAlignCenter = -4108 : xlHAlignLeft = -4131 : xlHAlignRight = -4152 : End Enum
    Public Enum XlPasteSpecialOperation : xlPasteSpecialOperationNone = -4142 : End Enum
    Public Enum XlPasteType : xlPasteAll = -4104 : xlPasteFormats = -4122 : xlPasteValues = -4163 : xlPasteColumnWidths = 8 : End Enum
    Public Enum XlSheetVisibility : xlSheetVisible = -1 : xlSheetHidden = 0 : xlSheetVeryHidden = 2 : End Enum
    Public Enum XlCalculation : xlCalculationManual = -4135 : xlCalculationAutomatic = -4105 : End Enum
    Public Enum XlBordersIndex : xlEdgeLeft = 7 : xlEdgeTop = 8 : xlEdgeBottom = 9 : xlEdgeRight = 10 : xlInsideVertical = 11 : xlInsideHorizontal = 12 : End Enum
    Public Enum XlWindowView : xlNormalView = 1 : xlPageBreakPreview = 2 : End Enum
    Public Enum XlSpecialCellsValue : xlNumbers = 1 : xlTextValues = 2 : xlLogical = 4 : xlErrors = 16 : End Enum
    Public Enum XlCellType : xlCellTypeConstants = 2 : xlCellTypeFormulas = -4123 : xlCellTypeVisible = 12 : xlCellTypeAllValidation = -4174 : End Enum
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
    ' xlCommentIndicator: the code's name for the indicator-only mode.
    Public Enum XlCommentDisplayMode : xlNoIndicator = 0 : xlCommentIndicator = -1 : xlCommentAndIndicator = 1 : End Enum
    Public Enum XlColorIndex : xlColorIndexAutomatic = -4105 : xlColorIndexNone = -4142 : End Enum
    Public Enum XlSheetType : xlWorksheet = -4167 : End Enum
    Public Enum XlRgbColor : rgbLightSteelBlue = 14599344 : End Enum
    Public Enum XlRangeValueDataType : xlRangeValueDefault = 10 : End Enum
    Public Enum XlPlacement : xlMoveAndSize = 1 : xlMove = 2 : xlFreeFloating = 3 : End Enum
    Public Enum XlPageBreak : xlPageBreakNone = -4142 : End Enum
    Public Enum XlBuiltInDialog : xlDialogSaveAs = 5 : End Enum

    Public Delegate Sub AppEvents_SheetSelectionChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_SheetChangeEventHandler(Sh As Object, Target As Range)
    Public Delegate Sub AppEvents_WorkbookOpenEventHandler(Wb As Workbook)
End Namespace
