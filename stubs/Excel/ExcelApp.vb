' Stand-in for Excel (part of the Microsoft.Office.Interop.Excel stand-in): the application, its workbooks
' and sheets, over ClosedXML workbooks. Raises Excel's application events when the code or the host does
' the matching thing.
Imports System.Runtime.InteropServices
Imports ClosedXML.Excel
Imports WF = System.Windows.Forms

Namespace Microsoft.Office.Interop.Excel

    ''' <summary>
    ''' Implements the object model over ClosedXML. ApplicationClass owns the list of open workbooks
    ''' and which one is active. Each WorkbookImpl wraps one XLWorkbook and caches one WorksheetImpl
    ''' per IXLWorksheet, so repeated lookups give the same wrapper and the same selection.
    ''' Collection objects such as WorkbooksImpl and SheetsImpl are built fresh on every property
    ''' read over that shared state. Activation runs top-down: activating a sheet first activates
    ''' its workbook, and each step raises its event through ApplicationClass, where every event is
    ''' skipped while EnableEvents is False. Print and preview calls do nothing, and view flags
    ''' other than gridlines are only held in memory.
    ''' </summary>
    <ComVisible(True), ProgId("Excel.Application"), Guid("5b1f6a0e-3c1d-4f7e-9a51-0c7c2e9d1b01")>
    Public Class ApplicationClass
        Implements Application
        Friend Books As New List(Of WorkbookImpl)
        Friend ActiveWb As WorkbookImpl
        Friend Clip As RangeImpl
        Private _win As WindowImpl
        Private _newCount As Integer
        ''' <summary>Window handle the host shows the workbook in (0 when none).</summary>
        Public HostHwnd As Integer

        Public Event SheetSelectionChange As AppEvents_SheetSelectionChangeEventHandler Implements Application.SheetSelectionChange
        Public Event SheetChange As AppEvents_SheetChangeEventHandler Implements Application.SheetChange
        Public Event SheetBeforeDoubleClick As AppEvents_SheetBeforeDoubleClickEventHandler Implements Application.SheetBeforeDoubleClick
        Public Event WorkbookOpen As AppEvents_WorkbookOpenEventHandler Implements Application.WorkbookOpen
        Public Event NewWorkbook As AppEvents_NewWorkbookEventHandler Implements Application.NewWorkbook
        Public Event WorkbookActivate As AppEvents_WorkbookActivateEventHandler Implements Application.WorkbookActivate
        Public Event WorkbookBeforeSave As AppEvents_WorkbookBeforeSaveEventHandler Implements Application.WorkbookBeforeSave
        Public Event WorkbookAfterSave As AppEvents_WorkbookAfterSaveEventHandler Implements Application.WorkbookAfterSave
        Public Event WorkbookBeforeClose As AppEvents_WorkbookBeforeCloseEventHandler Implements Application.WorkbookBeforeClose
        Public Event SheetActivate As AppEvents_SheetActivateEventHandler Implements Application.SheetActivate
        Public Event WindowActivate As AppEvents_WindowActivateEventHandler Implements Application.WindowActivate

        Friend Sub OnSelect(sh As WorksheetImpl, r As RangeImpl)
            If EnableEvents Then RaiseEvent SheetSelectionChange(sh, r)
        End Sub
        Friend Sub OnChange(sh As WorksheetImpl, r As RangeImpl)
            sh.Book.Saved = False
            If EnableEvents Then RaiseEvent SheetChange(sh, r)
        End Sub
        ''' <summary>Called by the host when the user double-clicks a cell; True when a handler cancelled.</summary>
        Public Function DoubleClick(r As Range) As Boolean
            Dim cancel = False
            If EnableEvents Then RaiseEvent SheetBeforeDoubleClick(r.Worksheet, r, cancel)
            Return cancel
        End Function
        Friend Sub OnOpen(wb As WorkbookImpl, isNew As Boolean)
            If Not EnableEvents Then Return
            If isNew Then RaiseEvent NewWorkbook(wb) Else RaiseEvent WorkbookOpen(wb)
        End Sub
        Friend Sub OnActivate(wb As WorkbookImpl)
            If Not EnableEvents Then Return
            RaiseEvent WorkbookActivate(wb)
            RaiseEvent WindowActivate(wb, ActiveWindow)
        End Sub
        Friend Sub OnSheetActivate(sh As WorksheetImpl)
            If EnableEvents Then RaiseEvent SheetActivate(sh)
        End Sub
        Friend Function OnBeforeSave(wb As WorkbookImpl, ui As Boolean) As Boolean
            Dim cancel = False
            If EnableEvents Then RaiseEvent WorkbookBeforeSave(wb, ui, cancel)
            Return cancel
        End Function
        Friend Sub OnAfterSave(wb As WorkbookImpl)
            ' Success is always True here: a failing save throws out of Save or SaveAs before this
            ' call. Excel reports a failed save to handlers with False.
            If EnableEvents Then RaiseEvent WorkbookAfterSave(wb, True)
        End Sub
        Friend Function OnBeforeClose(wb As WorkbookImpl) As Boolean
            Dim cancel = False
            If EnableEvents Then RaiseEvent WorkbookBeforeClose(wb, cancel)
            Return cancel
        End Function

        Friend Function NextBookName() As String
            _newCount += 1
            Return "Book" & _newCount
        End Function

        Public ReadOnly Property Workbooks As Workbooks Implements Application.Workbooks
            Get
                Return New WorkbooksImpl(Me)
            End Get
        End Property
        Public ReadOnly Property ActiveWorkbook As Workbook Implements Application.ActiveWorkbook
            Get
                Return ActiveWb
            End Get
        End Property
        Public ReadOnly Property ActiveSheet As Worksheet Implements Application.ActiveSheet
            Get
                Return ActiveWb?.ActiveWs
            End Get
        End Property
        Public ReadOnly Property ActiveCell As Range Implements Application.ActiveCell
            Get
                Return ActiveWb?.ActiveWs?.Act
            End Get
        End Property
        Public ReadOnly Property Selection As Range Implements Application.Selection
            Get
                Return ActiveWb?.ActiveWs?.Sel
            End Get
        End Property
        Public ReadOnly Property ActiveWindow As Window Implements Application.ActiveWindow
            Get
                If ActiveWb Is Nothing Then Return Nothing
                ' One window object is shared by every workbook, so View and the Display flags set
                ' while one workbook is active still apply after another is activated. Excel keeps
                ' these per window.
                If _win Is Nothing Then _win = New WindowImpl(Me)
                Return _win
            End Get
        End Property
        Public ReadOnly Property Worksheets As Sheets Implements Application.Worksheets
            Get
                Return ActiveWb?.Worksheets
            End Get
        End Property
        Public ReadOnly Property Sheets As Sheets Implements Application.Sheets
            Get
                Return ActiveWb?.Worksheets
            End Get
        End Property
        ''' <summary>An address on the active sheet, or qualified with a sheet name ('Sheet 2'!A1:B3).</summary>
        Public ReadOnly Property Range As RangeIndexer Implements Application.Range
            Get
                Return New RangeIndexer(AddressOf GetRange)
            End Get
        End Property
        Friend Function GetRange(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range Implements _Application.get_Range
            Return ActiveWb.ActiveWs.GetRange(Cell1, Cell2)
        End Function
        Public ReadOnly Property Dialogs As Dialogs Implements Application.Dialogs
            Get
                Return New DialogsImpl(Me)
            End Get
        End Property
        ''' <summary>
        ''' Of these settings only EnableEvents changes anything in this file, by gating the events
        ''' raised above. ScreenUpdating, DisplayAlerts, Visible, the display bars and Calculation
        ''' are stored and read back but affect nothing, so Close, Quit and sheet Delete never
        ''' prompt whatever DisplayAlerts holds.
        ''' </summary>
        Public Property ScreenUpdating As Boolean = True Implements Application.ScreenUpdating
        Public Property DisplayAlerts As Boolean = True Implements Application.DisplayAlerts
        Public Property EnableEvents As Boolean = True Implements Application.EnableEvents
        Public Property Visible As Boolean Implements Application.Visible
        Public Property DisplayFormulaBar As Boolean = True Implements Application.DisplayFormulaBar
        Public Property DisplayStatusBar As Boolean = True Implements Application.DisplayStatusBar
        Public Property Calculation As XlCalculation = XlCalculation.xlCalculationAutomatic Implements Application.Calculation
        Public Property DisplayCommentIndicator As XlCommentDisplayMode = XlCommentDisplayMode.xlCommentIndicator Implements Application.DisplayCommentIndicator
        Public Property CutCopyMode As XlCutCopyMode Implements Application.CutCopyMode
            Get
                ' The getter never reports xlCut, and setting a nonzero value leaves Clip as it
                ' is. Only 0 (False) clears it, as in Excel.
                Return If(Clip Is Nothing, 0, XlCutCopyMode.xlCopy)
            End Get
            Set(v As XlCutCopyMode)
                If v = 0 Then Clip = Nothing
            End Set
        End Property
        Public ReadOnly Property Hwnd As Integer Implements Application.Hwnd
            Get
                Return HostHwnd
            End Get
        End Property

        ''' <summary>A cell address gives that Range; anything else is computed as a formula on the active sheet.</summary>
        Public Function Evaluate(Name As Object) As Object Implements Application.Evaluate
            Dim s = CStr(Name).Trim().TrimStart("="c)
            Dim sh = ActiveWb?.ActiveWs
            If sh IsNot Nothing AndAlso Xl.TryAreas(s) IsNot Nothing Then Return sh.GetRange(s)
            Try
                Return If(sh Is Nothing, XLWorkbook.EvaluateExpr(s), sh.X.Evaluate(s))
            Catch ex As Exception
                Return Xl.ErrCode(ex)
            End Try
        End Function

        ''' <summary>A small prompt. Type 8: the user types an address and gets that Range; Type 1: a number; else the text. Cancel gives False.</summary>
        Public Function InputBox(Prompt As String, Optional Title As Object = Nothing, Optional [Default] As Object = Nothing, Optional Left As Object = Nothing, Optional Top As Object = Nothing, Optional HelpFile As Object = Nothing, Optional HelpContextID As Object = Nothing, Optional Type As Object = Nothing) As Object Implements Application.InputBox
            ' Type is compared by equality, so Excel's combined types such as 9 (number or range)
            ' fall through to plain text here. Left, Top, HelpFile and HelpContextID are ignored,
            ' and the box is always centred on screen.
            Dim kind = If(Xl.Given(Type), CInt(Type), 2)
            Dim def = If(Xl.Given([Default]), CStr([Default]), If(kind = 8 AndAlso Selection IsNot Nothing, Selection.Address(False, False), ""))
            Do
                Dim text As String = Nothing
                Using f As New WF.Form With {.Text = If(Xl.Given(Title), CStr(Title), "Input"), .Width = 360, .Height = 150, .FormBorderStyle = WF.FormBorderStyle.FixedDialog, .StartPosition = WF.FormStartPosition.CenterScreen, .MinimizeBox = False, .MaximizeBox = False}
                    Dim lbl As New WF.Label With {.Text = Prompt, .Left = 10, .Top = 8, .Width = 330, .Height = 34}
                    Dim tb As New WF.TextBox With {.Name = "Input", .Text = def, .Left = 10, .Top = 46, .Width = 330}
                    Dim ok As New WF.Button With {.Text = "OK", .Left = 184, .Top = 76, .DialogResult = WF.DialogResult.OK}
                    Dim cancel As New WF.Button With {.Text = "Cancel", .Left = 264, .Top = 76, .DialogResult = WF.DialogResult.Cancel}
                    f.Controls.AddRange({lbl, tb, ok, cancel})
                    f.AcceptButton = ok : f.CancelButton = cancel
                    If f.ShowDialog() <> WF.DialogResult.OK Then Return False
                    text = tb.Text
                End Using
                Try
                    Select Case kind
                        Case 8 : Return GetRange(text.Trim().TrimStart("="c))
                        ' Parsed with the invariant culture whatever the system locale, unlike
                        ' Excel, which reads numbers in the user's locale.
                        Case 1 : Return Double.Parse(text, Globalization.CultureInfo.InvariantCulture)
                        Case Else : Return text
                    End Select
                Catch ex As Exception
                    WF.MessageBox.Show("The reference or number is not valid.", "Excel")
                    def = text
                End Try
            Loop
        End Function

        Public Sub Quit() Implements Application.Quit
            ' Unlike Excel, every workbook is disposed without WorkbookBeforeClose, without a save
            ' prompt and without saving, so unsaved changes are lost. The application object stays
            ' usable afterwards.
            For Each b In Books.ToArray()
                Books.Remove(b)
                b.X.Dispose()
            Next
            ActiveWb = Nothing
        End Sub
    End Class

    Public Class WorkbooksImpl
        Implements Workbooks
        Private ReadOnly App As ApplicationClass
        Friend Sub New(app As ApplicationClass)
            Me.App = app
        End Sub
        Public ReadOnly Property Count As Integer Implements Workbooks.Count
            Get
                Return App.Books.Count
            End Get
        End Property
        Default Public ReadOnly Property Item(Index As Object) As Workbook Implements Workbooks.Item
            Get
                ' An unknown name throws InvalidOperationException from First, and a number
                ' outside 1..Count throws ArgumentOutOfRangeException. Excel raises its COM
                ' "Subscript out of range" error, as SheetsImpl does for names.
                If TypeOf Index Is String Then Return App.Books.First(Function(b) String.Equals(b.Name, CStr(Index), StringComparison.OrdinalIgnoreCase))
                Return App.Books(CInt(Index) - 1)
            End Get
        End Property
        ''' <summary>Opens an .xlsx (an already open one is returned), makes it active and raises WorkbookOpen.</summary>
        Public Function Open(Filename As String, Optional UpdateLinks As Object = Nothing, Optional [ReadOnly] As Object = Nothing, Optional Format As Object = Nothing, Optional Password As Object = Nothing, Optional WriteResPassword As Object = Nothing, Optional IgnoreReadOnlyRecommended As Object = Nothing, Optional Origin As Object = Nothing, Optional Delimiter As Object = Nothing, Optional Editable As Object = Nothing, Optional Notify As Object = Nothing, Optional Converter As Object = Nothing, Optional AddToMru As Object = Nothing, Optional Local As Object = Nothing, Optional CorruptLoad As Object = Nothing) As Workbook Implements Workbooks.Open
            ' Every argument except Filename is ignored, including read-only, password and format.
            ' ClosedXML reads the file, so only the formats it understands can be opened.
            Dim full = IO.Path.GetFullPath(Filename)
            Dim found = App.Books.FirstOrDefault(Function(b) String.Equals(b.FullName, full, StringComparison.OrdinalIgnoreCase))
            If found IsNot Nothing Then found.Activate() : Return found
            Dim wb As New WorkbookImpl(App, New XLWorkbook(full), full)
            App.Books.Add(wb)
            App.OnOpen(wb, False)
            wb.Activate()
            Return wb
        End Function
        ''' <summary>A new workbook (BookN with Sheet1), or a copy of a template file; raises NewWorkbook.</summary>
        Public Function Add(Optional Template As Object = Nothing) As Workbook Implements Workbooks.Add
            Dim x As XLWorkbook
            If TypeOf Template Is String Then
                x = New XLWorkbook(CStr(Template))
            Else
                x = New XLWorkbook()
                x.AddWorksheet("Sheet1")
            End If
            Dim wb As New WorkbookImpl(App, x, Nothing) With {.NewName = App.NextBookName()}
            App.Books.Add(wb)
            App.OnOpen(wb, True)
            wb.Activate()
            Return wb
        End Function
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return App.Books.ToArray().GetEnumerator()
        End Function
    End Class

    Public Class WorkbookImpl
        Implements Workbook
        Friend ReadOnly App As ApplicationClass
        Friend ReadOnly X As XLWorkbook
        Friend FilePath As String
        Friend NewName As String
        Friend ActiveWs As WorksheetImpl
        Private ReadOnly Wrappers As New Dictionary(Of IXLWorksheet, WorksheetImpl)

        Friend Sub New(app As ApplicationClass, x As XLWorkbook, path As String)
            Me.App = app : Me.X = x : FilePath = path
            Dim first = x.Worksheets.FirstOrDefault(Function(w) w.TabActive AndAlso w.Visibility = XLWorksheetVisibility.Visible)
            If first Is Nothing Then first = x.Worksheets.OrderBy(Function(w) w.Position).FirstOrDefault(Function(w) w.Visibility = XLWorksheetVisibility.Visible)
            If first IsNot Nothing Then ActiveWs = Wrap(first)
            Saved = True
        End Sub
        Friend Function Wrap(w As IXLWorksheet) As WorksheetImpl
            Dim r As WorksheetImpl = Nothing
            If Not Wrappers.TryGetValue(w, r) Then r = New WorksheetImpl(Me, w) : Wrappers(w) = r
            Return r
        End Function
        Friend Sub Forget(w As IXLWorksheet)
            Wrappers.Remove(w)
        End Sub
        Friend Function List() As List(Of WorksheetImpl)
            Return X.Worksheets.OrderBy(Function(w) w.Position).Select(AddressOf Wrap).ToList()
        End Function

        Public ReadOnly Property Application As Application Implements _Workbook.Application
            Get
                Return App
            End Get
        End Property
        Public ReadOnly Property Name As String Implements _Workbook.Name
            Get
                Return If(FilePath Is Nothing, NewName, IO.Path.GetFileName(FilePath))
            End Get
        End Property
        Public ReadOnly Property FullName As String Implements _Workbook.FullName
            Get
                Return If(FilePath, NewName)
            End Get
        End Property
        Public ReadOnly Property Path As String Implements _Workbook.Path
            Get
                Return If(FilePath Is Nothing, "", IO.Path.GetDirectoryName(FilePath))
            End Get
        End Property
        Public ReadOnly Property Worksheets As Sheets Implements _Workbook.Worksheets
            Get
                Return New SheetsImpl(Me, Nothing)
            End Get
        End Property
        Public ReadOnly Property Sheets As Sheets Implements _Workbook.Sheets
            Get
                Return New SheetsImpl(Me, Nothing)
            End Get
        End Property
        Public ReadOnly Property ActiveSheet As Worksheet Implements _Workbook.ActiveSheet
            Get
                Return ActiveWs
            End Get
        End Property
        Public ReadOnly Property Names As Names Implements _Workbook.Names
            Get
                Return New NamesImpl(Me)
            End Get
        End Property
        Public ReadOnly Property CustomDocumentProperties As Object Implements _Workbook.CustomDocumentProperties
            Get
                Return New DocumentProperties(Me)
            End Get
        End Property
        Public Property Saved As Boolean Implements _Workbook.Saved

        Public Sub Activate() Implements _Workbook.Activate
            If App.ActiveWb Is Me Then Return
            App.ActiveWb = Me
            App.OnActivate(Me)
        End Sub
        ''' <summary>Saves to its file (a new workbook goes to BookN.xlsx in the current directory).</summary>
        Public Sub Save() Implements _Workbook.Save
            If FilePath Is Nothing Then SaveAs(IO.Path.Combine(Environment.CurrentDirectory, NewName & ".xlsx")) : Return
            If App.OnBeforeSave(Me, False) Then Return
            X.Save()
            Saved = True
            App.OnAfterSave(Me)
        End Sub
        Public Sub SaveAs(Optional Filename As Object = Nothing, Optional FileFormat As Object = Nothing, Optional Password As Object = Nothing, Optional WriteResPassword As Object = Nothing, Optional ReadOnlyRecommended As Object = Nothing, Optional CreateBackup As Object = Nothing, Optional AccessMode As XlSaveAsAccessMode = XlSaveAsAccessMode.xlNoChange, Optional ConflictResolution As Object = Nothing, Optional AddToMru As Object = Nothing, Optional TextCodepage As Object = Nothing, Optional TextVisualLayout As Object = Nothing, Optional Local As Object = Nothing) Implements _Workbook.SaveAs
            ' FileFormat, Password and the other options are ignored; the format written is
            ' whatever ClosedXML writes for the given path.
            If App.OnBeforeSave(Me, True) Then Return
            Dim full = IO.Path.GetFullPath(CStr(Filename))
            X.SaveAs(full)
            FilePath = full
            Saved = True
            App.OnAfterSave(Me)
        End Sub
        ''' <summary>Raises WorkbookBeforeClose, saves when SaveChanges is True, and removes the workbook.</summary>
        Public Sub Close(Optional SaveChanges As Object = Nothing, Optional Filename As Object = Nothing, Optional RouteWorkbook As Object = Nothing) Implements _Workbook.Close
            If App.OnBeforeClose(Me) Then Return
            ' When SaveChanges is left out, unsaved changes are discarded without a prompt, where
            ' Excel asks the user while DisplayAlerts is True.
            If Xl.Given(SaveChanges) AndAlso CBool(SaveChanges) Then
                If Xl.Given(Filename) Then SaveAs(Filename) Else Save()
            End If
            App.Books.Remove(Me)
            If App.Clip IsNot Nothing AndAlso App.Clip.Sh.Book Is Me Then App.Clip = Nothing
            If App.ActiveWb Is Me Then
                App.ActiveWb = Nothing
                If App.Books.Count > 0 Then App.Books.Last().Activate()
            End If
            X.Dispose()
        End Sub
        ''' <summary>Printing is a stand-in: nothing is printed.</summary>
        Public Sub PrintOutEx(Optional From As Object = Nothing, Optional [To] As Object = Nothing, Optional Copies As Object = Nothing, Optional Preview As Object = Nothing, Optional ActivePrinter As Object = Nothing, Optional PrintToFile As Object = Nothing, Optional Collate As Object = Nothing, Optional PrToFileName As Object = Nothing, Optional IgnorePrintAreas As Object = Nothing) Implements _Workbook.PrintOutEx
        End Sub
    End Class

    ''' <summary>A workbook's sheets (or a fixed list of them, for SelectedSheets).</summary>
    Public Class SheetsImpl
        Implements Sheets
        Private ReadOnly Wb As WorkbookImpl
        Private ReadOnly Only As List(Of WorksheetImpl)
        Friend Sub New(wb As WorkbookImpl, only As List(Of WorksheetImpl))
            Me.Wb = wb : Me.Only = only
        End Sub
        Private Function All() As List(Of WorksheetImpl)
            Return If(Only, Wb.List())
        End Function
        Public ReadOnly Property Count As Integer Implements Sheets.Count
            Get
                Return All().Count
            End Get
        End Property
        Default Public ReadOnly Property Item(Index As Object) As Worksheet Implements Sheets.Item
            Get
                If TypeOf Index Is String Then
                    Dim w = All().FirstOrDefault(Function(s) String.Equals(s.Name, CStr(Index), StringComparison.OrdinalIgnoreCase))
                    If w Is Nothing Then Throw New COMException("Subscript out of range", &H8002000B)
                    Return w
                End If
                ' A number outside 1..Count throws ArgumentOutOfRangeException here, not the COM
                ' error Excel raises and that this property uses for an unknown name.
                Return All()(CInt(Index) - 1)
            End Get
        End Property
        ''' <summary>Adds sheets before/after the given one (default: before the active sheet) and activates the new sheet.</summary>
        Public Function Add(Optional Before As Object = Nothing, Optional After As Object = Nothing, Optional Count As Object = Nothing, Optional Type As Object = Nothing) As Worksheet Implements Sheets.Add
            ' Type is ignored, so only worksheets are ever added, whatever sheet type the caller
            ' asks for.
            Dim n = If(Xl.Given(Count), CInt(Count), 1)
            Dim pos As Integer
            If TypeOf After Is WorksheetImpl Then
                pos = CType(After, WorksheetImpl).X.Position + 1
            ElseIf TypeOf Before Is WorksheetImpl Then
                pos = CType(Before, WorksheetImpl).X.Position
            Else
                pos = If(Wb.ActiveWs Is Nothing, 1, Wb.ActiveWs.X.Position)
            End If
            Dim added As WorksheetImpl = Nothing
            For i = 1 To n
                Dim k = Wb.X.Worksheets.Count + 1
                While Wb.X.Worksheets.Contains("Sheet" & k) : k += 1 : End While
                added = Wb.Wrap(Wb.X.Worksheets.Add("Sheet" & k, pos))
            Next
            added.Activate()
            Return added
        End Function
        Public Sub PrintOutEx(Optional From As Object = Nothing, Optional [To] As Object = Nothing, Optional Copies As Object = Nothing, Optional Preview As Object = Nothing, Optional ActivePrinter As Object = Nothing, Optional PrintToFile As Object = Nothing, Optional Collate As Object = Nothing, Optional PrToFileName As Object = Nothing, Optional IgnorePrintAreas As Object = Nothing) Implements Sheets.PrintOutEx
        End Sub
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return All().GetEnumerator()
        End Function
    End Class

    Public Class WorksheetImpl
        Implements Worksheet
        Friend ReadOnly Book As WorkbookImpl
        Friend ReadOnly X As IXLWorksheet
        Friend Sel, Act As RangeImpl
        Friend Sub New(book As WorkbookImpl, x As IXLWorksheet)
            Me.Book = book : Me.X = x
            Sel = New RangeImpl(Me, New Area(1, 1, 1, 1)) : Act = Sel
        End Sub
        Friend ReadOnly Property App As ApplicationClass
            Get
                Return Book.App
            End Get
        End Property
        Public ReadOnly Property Application As Application Implements _Worksheet.Application
            Get
                Return Book.App
            End Get
        End Property
        Public ReadOnly Property Parent As Object Implements _Worksheet.Parent
            Get
                Return Book
            End Get
        End Property
        Public Property Name As String Implements _Worksheet.Name
            Get
                Return X.Name
            End Get
            Set(v As String)
                X.Name = v
            End Set
        End Property
        Public ReadOnly Property Index As Integer Implements _Worksheet.Index
            Get
                Return X.Position
            End Get
        End Property
        Public Property Visible As XlSheetVisibility Implements _Worksheet.Visible
            Get
                Return If(X.Visibility = XLWorksheetVisibility.Visible, XlSheetVisibility.xlSheetVisible, If(X.Visibility = XLWorksheetVisibility.Hidden, XlSheetVisibility.xlSheetHidden, XlSheetVisibility.xlSheetVeryHidden))
            End Get
            Set(v As XlSheetVisibility)
                X.Visibility = If(v = XlSheetVisibility.xlSheetVisible, XLWorksheetVisibility.Visible, If(v = XlSheetVisibility.xlSheetHidden, XLWorksheetVisibility.Hidden, XLWorksheetVisibility.VeryHidden))
            End Set
        End Property
        Public ReadOnly Property Cells As Range Implements _Worksheet.Cells
            Get
                Return New RangeImpl(Me, New Area(1, 1, Xl.MaxR, Xl.MaxC))
            End Get
        End Property
        Public ReadOnly Property Rows As Range Implements _Worksheet.Rows
            Get
                Return New RangeImpl(Me, New Area(1, 1, Xl.MaxR, Xl.MaxC), 1)
            End Get
        End Property
        Public ReadOnly Property Columns As Range Implements _Worksheet.Columns
            Get
                Return New RangeImpl(Me, New Area(1, 1, Xl.MaxR, Xl.MaxC), 2)
            End Get
        End Property
        ''' <summary>From the first to the last cell holding something (A1 on an empty sheet).</summary>
        Public ReadOnly Property UsedRange As Range Implements _Worksheet.UsedRange
            Get
                Dim u = X.RangeUsed(XLCellsUsedOptions.AllContents Or XLCellsUsedOptions.NormalFormats)
                If u Is Nothing Then Return New RangeImpl(Me, New Area(1, 1, 1, 1))
                Return New RangeImpl(Me, Area.Of(u))
            End Get
        End Property
        ''' <summary>An address ("A1", "A1:C3", "A:B", "2:4", "A1,C3", "Sheet2!A1", a defined name), or two corners (addresses or Ranges).</summary>
        Public ReadOnly Property Range As RangeIndexer Implements Worksheet.Range
            Get
                Return New RangeIndexer(AddressOf GetRange)
            End Get
        End Property
        Friend Function GetRange(Cell1 As Object, Optional Cell2 As Object = Nothing) As Range Implements _Worksheet.get_Range
            Dim r1 = Resolve(Cell1)
            If Not Xl.Given(Cell2) Then Return r1
            Dim r2 = Resolve(Cell2)
            Return New RangeImpl(r1.Sh, r1.Areas(0).Union(r2.Areas(0)))
        End Function
        Friend Function Resolve(c As Object) As RangeImpl
            If TypeOf c Is RangeImpl Then Return CType(c, RangeImpl)
            Dim s = CStr(c).Trim()
            Dim sh = Me
            Dim bang = s.LastIndexOf("!"c)
            If bang > 0 Then
                Dim nm = s.Substring(0, bang).Trim("'"c).Replace("''", "'")
                ' Any bracketed workbook part is dropped and the sheet is looked up in this
                ' workbook. So a reference into another open workbook resolves here or fails,
                ' unlike in Excel.
                If nm.Contains("]") Then nm = nm.Substring(nm.IndexOf("]"c) + 1)
                sh = Book.List().FirstOrDefault(Function(w) String.Equals(w.Name, nm, StringComparison.OrdinalIgnoreCase))
                If sh Is Nothing Then Throw New COMException("Method 'Range' of object '_Worksheet' failed", &H800A03EC)
                s = s.Substring(bang + 1)
            End If
            Dim areas = Xl.TryAreas(s)
            If areas IsNot Nothing Then Return New RangeImpl(sh, areas)
            Dim nr As IXLNamedRange = Nothing
            ' Only workbook-level names are found, and only a name's first area is used. Excel
            ' also finds names scoped to the sheet and returns every area of a multi-area name.
            If bang < 0 AndAlso Book.X.NamedRanges.TryGetValue(s, nr) AndAlso nr.Ranges.Count > 0 Then
                Dim xr = nr.Ranges.First()
                Return New RangeImpl(Book.Wrap(xr.Worksheet), Area.Of(xr))
            End If
            Throw New COMException("Method 'Range' of object '_Worksheet' failed", &H800A03EC)
        End Function
        Public ReadOnly Property PageSetup As PageSetup Implements _Worksheet.PageSetup
            Get
                Return New PageSetupImpl(Me)
            End Get
        End Property
        Public ReadOnly Property Shapes As Shapes Implements _Worksheet.Shapes
            Get
                Return New ShapesImpl(Me)
            End Get
        End Property
        Public ReadOnly Property Comments As Comments Implements _Worksheet.Comments
            Get
                Return New CommentsImpl(Me)
            End Get
        End Property
        Public ReadOnly Property Hyperlinks As Hyperlinks Implements _Worksheet.Hyperlinks
            Get
                Return New HyperlinksImpl(Me, Nothing)
            End Get
        End Property
        Public ReadOnly Property HPageBreaks As HPageBreaks Implements _Worksheet.HPageBreaks
            Get
                Return New HPageBreaksImpl(Me)
            End Get
        End Property
        Public ReadOnly Property AutoFilter As AutoFilter Implements _Worksheet.AutoFilter
            Get
                ' The object returned has no members, so filter ranges and criteria cannot be read
                ' through it; only whether filtering is on is reflected.
                Return If(X.AutoFilter.Enabled, New AutoFilterImpl(), Nothing)
            End Get
        End Property
        Public Property AutoFilterMode As Boolean Implements _Worksheet.AutoFilterMode
            Get
                Return X.AutoFilter.Enabled
            End Get
            Set(v As Boolean)
                If Not v AndAlso X.AutoFilter.Enabled Then X.AutoFilter.Range.SetAutoFilter(False)
            End Set
        End Property
        ''' <summary>
        ''' Stored only; no page-break lines are shown.
        ''' </summary>
        Public Property DisplayPageBreaks As Boolean Implements _Worksheet.DisplayPageBreaks
        ''' <summary>Makes this the active sheet (and its workbook the active one); raises SheetActivate.</summary>
        Public Sub Activate() Implements _Worksheet.Activate
            ' No visibility check is made, so a hidden sheet becomes active here, where Excel
            ' raises an error.
            Book.Activate()
            If Book.ActiveWs Is Me Then Return
            Book.ActiveWs = Me
            For Each w In Book.X.Worksheets
                w.TabActive = w Is X : w.TabSelected = w Is X
            Next
            App.OnSheetActivate(Me)
        End Sub
        Public Sub Delete() Implements _Worksheet.Delete
            ' The sheet is removed at once. Excel first asks for confirmation for a sheet holding
            ' data while DisplayAlerts is True.
            If Book.ActiveWs Is Me Then
                Dim others = Book.List().Where(Function(w) w IsNot Me AndAlso w.X.Visibility = XLWorksheetVisibility.Visible).ToList()
                If others.Count = 0 Then Throw New COMException("A workbook must contain at least one visible worksheet.", &H800A03EC)
                others.OrderBy(Function(w) Math.Abs(w.Index - Index)).First().Activate()
            End If
            Book.Forget(X)
            X.Delete()
        End Sub
        Public Sub PrintPreview(Optional EnableChanges As Object = Nothing) Implements _Worksheet.PrintPreview
        End Sub
    End Class

    Public Class DialogsImpl
        Implements Dialogs
        Private ReadOnly App As ApplicationClass
        Friend Sub New(app As ApplicationClass)
            Me.App = app
        End Sub
        Default Public ReadOnly Property Item(Index As XlBuiltInDialog) As Dialog Implements Dialogs.Item
            Get
                Return New DialogImpl(App, Index)
            End Get
        End Property
    End Class
    ''' <summary>Built-in dialogs: Save As asks for a file name and saves the active workbook there.</summary>
    Public Class DialogImpl
        Implements Dialog
        Private ReadOnly App As ApplicationClass
        Private ReadOnly Kind As XlBuiltInDialog
        Friend Sub New(app As ApplicationClass, kind As XlBuiltInDialog)
            Me.App = app : Me.Kind = kind
        End Sub
        Public Function Show(Optional Arg1 As Object = Nothing) As Boolean Implements Dialog.Show
            ' Arg1, Excel's suggested file name, is ignored and the box starts with the workbook's
            ' Name. Every dialog other than Save As returns False without showing anything.
            If Kind <> XlBuiltInDialog.xlDialogSaveAs OrElse App.ActiveWb Is Nothing Then Return False
            Using d As New WF.SaveFileDialog With {.Filter = "Excel (*.xlsx)|*.xlsx", .FileName = App.ActiveWb.Name}
                If d.ShowDialog() <> WF.DialogResult.OK Then Return False
                App.ActiveWb.SaveAs(d.FileName)
                Return True
            End Using
        End Function
    End Class

    ''' <summary>The application's window: view settings are kept (gridlines on the active sheet); no real window.</summary>
    Public Class WindowImpl
        Implements Window
        Private ReadOnly App As ApplicationClass
        Friend Sub New(app As ApplicationClass)
            Me.App = app
        End Sub
        ''' <summary>
        ''' Stored only; setting xlPageBreakPreview changes no display.
        ''' </summary>
        Public Property View As XlWindowView = XlWindowView.xlNormalView Implements Window.View
        Public Property DisplayGridlines As Boolean Implements Window.DisplayGridlines
            Get
                Return App.ActiveWb.ActiveWs.X.ShowGridLines
            End Get
            Set(v As Boolean)
                App.ActiveWb.ActiveWs.X.ShowGridLines = v
            End Set
        End Property
        Public Property DisplayHeadings As Boolean = True Implements Window.DisplayHeadings
        Public Property DisplayZeros As Boolean = True Implements Window.DisplayZeros
        Public Property DisplayFormulas As Boolean Implements Window.DisplayFormulas
        Public Property DisplayWorkbookTabs As Boolean = True Implements Window.DisplayWorkbookTabs
        Public Property DisplayHorizontalScrollBar As Boolean = True Implements Window.DisplayHorizontalScrollBar
        Public Property DisplayVerticalScrollBar As Boolean = True Implements Window.DisplayVerticalScrollBar
        Public ReadOnly Property Hwnd As Integer Implements Window.Hwnd
            Get
                Return App.HostHwnd
            End Get
        End Property
        Public ReadOnly Property SelectedSheets As Sheets Implements Window.SelectedSheets
            Get
                ' Holds only the active sheet, even when other tabs are marked selected in the
                ' file, whereas Excel lists every selected sheet.
                Return New SheetsImpl(App.ActiveWb, New List(Of WorksheetImpl) From {App.ActiveWb.ActiveWs})
            End Get
        End Property
    End Class

    ''' <summary>Page setup: print-error display is held by ClosedXML's page setup.</summary>
    Public Class PageSetupImpl
        Implements PageSetup
        Private ReadOnly Sh As WorksheetImpl
        Friend Sub New(sh As WorksheetImpl)
            Me.Sh = sh
        End Sub
        Public Property PrintErrors As XlPrintErrors Implements PageSetup.PrintErrors
            Get
                Return If(Sh.X.PageSetup.PrintErrorValue = XLPrintErrorValues.Blank, XlPrintErrors.xlPrintErrorsBlank, XlPrintErrors.xlPrintErrorsDisplayed)
            End Get
            Set(v As XlPrintErrors)
                Sh.X.PageSetup.PrintErrorValue = If(v = XlPrintErrors.xlPrintErrorsBlank, XLPrintErrorValues.Blank, XLPrintErrorValues.Displayed)
            End Set
        End Property
    End Class

    ''' <summary>Manual horizontal page breaks (no pagination is computed).</summary>
    Public Class HPageBreaksImpl
        Implements HPageBreaks
        Private ReadOnly Sh As WorksheetImpl
        Friend Sub New(sh As WorksheetImpl)
            Me.Sh = sh
        End Sub
        Public ReadOnly Property Count As Integer Implements HPageBreaks.Count
            Get
                Return Sh.X.PageSetup.RowBreaks.Count
            End Get
        End Property
        Default Public ReadOnly Property Item(Index As Integer) As HPageBreak Implements HPageBreaks.Item
            Get
                Dim r = Sh.X.PageSetup.RowBreaks.OrderBy(Function(b) b).ElementAt(Index - 1) + 1
                Return New HPageBreakImpl With {.Location = New RangeImpl(Sh, New Area(r, 1, r, 1))}
            End Get
        End Property
    End Class
    Public Class HPageBreakImpl
        Implements HPageBreak
        Public Property Location As Range Implements HPageBreak.Location
    End Class

    Public Class AutoFilterImpl
        Implements AutoFilter
    End Class

    ''' <summary>The workbook's custom document properties (reached by the code through dynamic).</summary>
    Public Class DocumentProperties
        Private ReadOnly Wb As WorkbookImpl
        Friend Sub New(wb As WorkbookImpl)
            Me.Wb = wb
        End Sub
        Public ReadOnly Property Count As Integer
            Get
                Return Wb.X.CustomProperties.Count()
            End Get
        End Property
        Public Function Item(Index As Object) As DocumentProperty
            Dim p = If(TypeOf Index Is String, Wb.X.CustomProperty(CStr(Index)), Wb.X.CustomProperties.ElementAt(CInt(Index) - 1))
            Return New DocumentProperty(Wb, p.Name)
        End Function
        Public Function Add(Name As String, LinkToContent As Boolean, Type As Integer, Value As Object) As DocumentProperty
            ' LinkToContent and Type are ignored; only the name and value are passed to ClosedXML.
            Wb.X.CustomProperties.Add(Name, Value)
            Return New DocumentProperty(Wb, Name)
        End Function
    End Class
    Public Class DocumentProperty
        Private ReadOnly Wb As WorkbookImpl
        Public ReadOnly Property Name As String
        Friend Sub New(wb As WorkbookImpl, name As String)
            Me.Wb = wb : Me.Name = name
        End Sub
        Public Property Value As Object
            Get
                Return Wb.X.CustomProperty(Name).Value
            End Get
            Set(v As Object)
                Wb.X.CustomProperty(Name).Value = v
            End Set
        End Property
        Public Sub Delete()
            Wb.X.CustomProperties.Delete(Name)
        End Sub
    End Class
End Namespace
