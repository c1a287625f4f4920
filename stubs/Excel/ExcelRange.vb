' Stand-in for Excel's Range and the objects hanging off it (part of the Microsoft.Office.Interop.Excel
' stand-in): values, formulas, formats, merges, comments, validation, conditional formats, hyperlinks and
' names, all held by ClosedXML. A Range is a sheet plus one or more rectangular areas.
Imports System.Globalization
Imports System.Runtime.InteropServices
Imports System.Text.RegularExpressions
Imports ClosedXML.Excel

Namespace Microsoft.Office.Interop.Excel

    Friend Structure Area
        Public R1, C1, R2, C2 As Integer
        Sub New(r1 As Integer, c1 As Integer, r2 As Integer, c2 As Integer)
            Me.R1 = Math.Min(r1, r2) : Me.R2 = Math.Max(r1, r2) : Me.C1 = Math.Min(c1, c2) : Me.C2 = Math.Max(c1, c2)
        End Sub
        Shared Function [Of](r As IXLRangeBase) As Area
            Dim a = r.RangeAddress
            Return New Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber)
        End Function
        Function Union(o As Area) As Area
            Return New Area(Math.Min(R1, o.R1), Math.Min(C1, o.C1), Math.Max(R2, o.R2), Math.Max(C2, o.C2))
        End Function
        ReadOnly Property Rows As Integer
            Get
                Return R2 - R1 + 1
            End Get
        End Property
        ReadOnly Property Cols As Integer
            Get
                Return C2 - C1 + 1
            End Get
        End Property
        Function Has(r As Integer, c As Integer) As Boolean
            Return r >= R1 AndAlso r <= R2 AndAlso c >= C1 AndAlso c <= C2
        End Function
    End Structure

    Friend Module Xl
        Public Const MaxR = 1048576, MaxC = 16384
        Private ReadOnly RefRx As New Regex("^\$?([A-Za-z]{1,3})?\$?(\d+)?(?::\$?([A-Za-z]{1,3})?\$?(\d+)?)?$")

        Function Given(o As Object) As Boolean
            Return o IsNot Nothing AndAlso Not TypeOf o Is System.Reflection.Missing
        End Function
        Function ColName(c As Integer) As String
            Dim s = ""
            While c > 0
                s = ChrW(65 + (c - 1) Mod 26) & s : c = (c - 1) \ 26
            End While
            Return s
        End Function
        Function ColNum(s As String) As Integer
            Dim n = 0
            For Each ch In s.ToUpperInvariant() : n = n * 26 + AscW(ch) - 64 : Next
            Return n
        End Function
        ''' <summary>Parses "A1", "$A$1:B2", "A:C", "2:5" and comma lists; Nothing when it is not an address.</summary>
        Function TryAreas(s As String) As List(Of Area)
            Dim res As New List(Of Area)
            For Each part In s.Split(","c)
                Dim m = RefRx.Match(part.Trim())
                If Not m.Success OrElse part.Trim() = "" Then Return Nothing
                Dim g = Function(i As Integer) m.Groups(i).Success
                Dim c1 = If(g(1), ColNum(m.Groups(1).Value), 0), r1 = If(g(2), CInt(m.Groups(2).Value), 0)
                Dim hasEnd = part.Contains(":")
                Dim c2 = If(g(3), ColNum(m.Groups(3).Value), If(hasEnd, 0, c1)), r2 = If(g(4), CInt(m.Groups(4).Value), If(hasEnd, 0, r1))
                If c1 > 0 AndAlso r1 > 0 AndAlso c2 > 0 AndAlso r2 > 0 Then
                    res.Add(New Area(r1, c1, r2, c2))
                ElseIf hasEnd AndAlso c1 > 0 AndAlso c2 > 0 AndAlso r1 = 0 AndAlso r2 = 0 Then
                    res.Add(New Area(1, c1, MaxR, c2))
                ElseIf hasEnd AndAlso r1 > 0 AndAlso r2 > 0 AndAlso c1 = 0 AndAlso c2 = 0 Then
                    res.Add(New Area(r1, 1, r2, MaxC))
                Else
                    Return Nothing
                End If
                If res.Last().R2 > MaxR OrElse res.Last().C2 > MaxC Then Return Nothing
            Next
            Return res
        End Function

        ''' <summary>Excel colours are 0xBBGGRR.</summary>
        Function ToBgr(c As XLColor) As Integer
            Try
                Dim k = c.Color
                Return k.R Or (CInt(k.G) << 8) Or (CInt(k.B) << 16)
            Catch
                Return 0
            End Try
        End Function
        Function FromBgr(v As Object) As XLColor
            Dim n = CInt(v)
            Return XLColor.FromArgb(n And &HFF, (n >> 8) And &HFF, (n >> 16) And &HFF)
        End Function

        ' Excel's error values as COM hands them out (CVErr codes), with their texts.
        Private ReadOnly Errs As New Dictionary(Of String, Integer) From {
            {"DivisionByZeroException", -2146826281}, {"NameNotRecognizedException", -2146826259}, {"CellReferenceException", -2146826265},
            {"NoValueAvailableException", -2146826246}, {"NumberException", -2146826252}}
        Private ReadOnly ErrText As New Dictionary(Of Integer, String) From {
            {-2146826281, "#DIV/0!"}, {-2146826259, "#NAME?"}, {-2146826265, "#REF!"}, {-2146826246, "#N/A"}, {-2146826252, "#NUM!"}, {-2146826273, "#VALUE!"}}
        Function ErrCode(ex As Exception) As Integer
            Dim n As Integer
            If Errs.TryGetValue(ex.GetType().Name, n) Then Return n
            Return -2146826273
        End Function

        ''' <summary>A cell's value as Excel gives it: Nothing when empty, Double, String, Boolean, an error code;
        ''' dates as DateTime (Value) or as a serial number (Value2).</summary>
        Function CellValue(c As IXLCell, value2 As Boolean) As Object
            Dim v As Object
            If c.HasFormula Then
                Try
                    v = c.Value
                Catch ex As Exception
                    Return ErrCode(ex)
                End Try
            Else
                If c.IsEmpty() Then Return Nothing
                v = c.Value
            End If
            If TypeOf v Is DateTime Then Return If(value2, CDate(v).ToOADate(), v)
            If TypeOf v Is TimeSpan Then Return CType(v, TimeSpan).TotalDays
            Return v
        End Function
        ''' <summary>Writes a value as Excel does: "=..." is a formula, "" or Nothing empties the cell, text is typed by ClosedXML.</summary>
        Sub SetCell(c As IXLCell, v As Object)
            If v Is Nothing OrElse TypeOf v Is DBNull OrElse TypeOf v Is System.Reflection.Missing OrElse (TypeOf v Is String AndAlso CStr(v) = "") Then
                c.Clear(XLClearOptions.Contents)
            ElseIf TypeOf v Is String AndAlso CStr(v).StartsWith("=") AndAlso CStr(v).Length > 1 Then
                c.FormulaA1 = CStr(v).Substring(1)
            ElseIf TypeOf v Is Char Then
                c.Value = v.ToString()
            Else
                If c.HasFormula Then c.FormulaA1 = ""
                c.Value = v
            End If
        End Sub
        Function Fmt(c As IXLCell) As String
            Dim f = c.Style.NumberFormat.Format
            If String.IsNullOrEmpty(f) Then
                Select Case c.Style.NumberFormat.NumberFormatId
                    Case 1 : f = "0"
                    Case 2 : f = "0.00"
                    Case 3 : f = "#,##0"
                    Case 4 : f = "#,##0.00"
                    Case 9 : f = "0%"
                    Case 10 : f = "0.00%"
                    Case 14 : f = "yyyy/m/d"
                    Case 20 : f = "h:mm"
                    Case 22 : f = "yyyy/m/d h:mm"
                    Case 49 : f = "@"
                    Case Else : f = "General"
                End Select
            End If
            Return f
        End Function
        ''' <summary>The text a cell shows: its value under its number format.</summary>
        Function CellText(c As IXLCell) As String
            Dim v = CellValue(c, True)
            If v Is Nothing Then Return ""
            If TypeOf v Is Integer Then Return If(ErrText.ContainsKey(CInt(v)), ErrText(CInt(v)), v.ToString())
            If TypeOf v Is Boolean Then Return If(CBool(v), "TRUE", "FALSE")
            If TypeOf v Is String Then Return CStr(v)
            Dim f = Fmt(c)
            Dim d = Convert.ToDouble(v, CultureInfo.InvariantCulture)
            If f = "General" OrElse f = "@" Then Return d.ToString("0.##########", CultureInfo.InvariantCulture)
            Try
                Return New ExcelNumberFormat.NumberFormat(f).Format(d, CultureInfo.InvariantCulture)
            Catch
                Return d.ToString(CultureInfo.InvariantCulture)
            End Try
        End Function
        Function NoCells() As COMException
            Return New COMException("No cells were found.", &H800A03EC)
        End Function
    End Module

    ''' <summary>Gives a formatting object the styles it reads (first cell) and writes (every cell).</summary>
    Friend Class StyleRef
        Public ReadOnly Read As Func(Of IXLStyle), Write As Func(Of IEnumerable(Of IXLStyle))
        Sub New(read As Func(Of IXLStyle), write As Func(Of IEnumerable(Of IXLStyle)))
            Me.Read = read : Me.Write = write
        End Sub
        Sub Apply(a As Action(Of IXLStyle))
            For Each s In Write() : a(s) : Next
        End Sub
    End Class

    Public Class RangeImpl
        Implements Range
        Friend ReadOnly Sh As WorksheetImpl
        Friend ReadOnly Areas As List(Of Area)
        Friend ReadOnly Kind As Integer ' 0 cells, 1 rows, 2 columns (what Count, Item and For Each walk)

        Friend Sub New(sh As WorksheetImpl, a As Area, Optional kind As Integer = 0)
            Me.New(sh, New List(Of Area) From {a}, kind)
        End Sub
        Friend Sub New(sh As WorksheetImpl, areas As List(Of Area), Optional kind As Integer = 0)
            Me.Sh = sh : Me.Areas = areas : Me.Kind = kind
        End Sub
        Friend ReadOnly Property A As Area
            Get
                Return Areas(0)
            End Get
        End Property
        Friend ReadOnly Property X As IXLRange
            Get
                Return Sh.X.Range(A.R1, A.C1, A.R2, A.C2)
            End Get
        End Property
        Private ReadOnly Property First As IXLCell
            Get
                Return Sh.X.Cell(A.R1, A.C1)
            End Get
        End Property
        Private Function Sub_(a As Area, Optional kind As Integer = 0) As RangeImpl
            Return New RangeImpl(Sh, a, kind)
        End Function
        ''' <summary>An area cut down to the used part of the sheet when it spans whole rows or columns.</summary>
        Friend Function Clamp(a As Area) As Area
            If a.R2 = MaxR Then a.R2 = Math.Max(a.R1, If(Sh.X.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber(), 1))
            If a.C2 = MaxC Then a.C2 = Math.Max(a.C1, If(Sh.X.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber(), 1))
            Return a
        End Function
        Friend Iterator Function CellList() As IEnumerable(Of IXLCell)
            For Each ar In Areas
                Dim a = Clamp(ar)
                For r = a.R1 To a.R2
                    For c = a.C1 To a.C2
                        Yield Sh.X.Cell(r, c)
                    Next
                Next
            Next
        End Function
        Private Function Styles() As StyleRef
            Return New StyleRef(Function() First.Style, Function() Areas.Select(Function(ar) StyleOf(ar)))
        End Function
        Private Function StyleOf(a As Area) As IXLStyle
            If a.R1 = 1 AndAlso a.R2 = MaxR Then Return Sh.X.Columns(a.C1, a.C2).Style
            If a.C1 = 1 AndAlso a.C2 = MaxC Then Return Sh.X.Rows(a.R1, a.R2).Style
            Return Sh.X.Range(a.R1, a.C1, a.R2, a.C2).Style
        End Function
        Private Sub Changed()
            Sh.App.OnChange(Sh, Me)
        End Sub

        Public ReadOnly Property Application As Application Implements Range.Application
            Get
                Return Sh.App
            End Get
        End Property
        Public ReadOnly Property Worksheet As Worksheet Implements Range.Worksheet
            Get
                Return Sh
            End Get
        End Property

        ''' <summary>Cells(r, c) relative to the top-left cell (c may be a column letter); one index: the n-th cell, row or column.</summary>
        Default Public Property Item(RowIndex As Object, Optional ColumnIndex As Object = Nothing) As Object Implements Range.Item
            Set(v As Object)
                CType(Item(RowIndex, ColumnIndex), RangeImpl).Value = v
            End Set
            Get
                If Given(ColumnIndex) Then
                    Dim c = If(TypeOf ColumnIndex Is String, ColNum(CStr(ColumnIndex)), CInt(ColumnIndex))
                    Dim r = A.R1 + CInt(RowIndex) - 1
                    c = A.C1 + c - 1
                    Return Sub_(New Area(r, c, r, c))
                End If
                If TypeOf RowIndex Is String Then
                    Dim s = CStr(RowIndex)
                    If Kind = 2 AndAlso Not s.Contains(":") Then s = s & ":" & s
                    Dim rel = Sh.Resolve(s)
                    Return New RangeImpl(Sh, rel.Areas.Select(Function(q) New Area(q.R1 + A.R1 - 1, q.C1 + A.C1 - 1, Math.Min(MaxR, q.R2 + A.R1 - 1), Math.Min(MaxC, q.C2 + A.C1 - 1))).ToList(), Kind)
                End If
                Dim i = CInt(RowIndex)
                If Kind = 1 Then Return Sub_(New Area(A.R1 + i - 1, A.C1, A.R1 + i - 1, A.C2), 1)
                If Kind = 2 Then Return Sub_(New Area(A.R1, A.C1 + i - 1, A.R2, A.C1 + i - 1), 2)
                Dim rr = A.R1 + (i - 1) \ A.Cols, cc = A.C1 + (i - 1) Mod A.Cols
                Return Sub_(New Area(rr, cc, rr, cc))
            End Get
        End Property

        ' Value: dates as DateTime. The class also offers Value without the argument, for callers going through dynamic.
        Public Property Value As Object
            Get
                Return GetValues(False)
            End Get
            Set(v As Object)
                SetValues(v)
            End Set
        End Property
        Private Property ValueOf(Optional RangeValueDataType As Object = Nothing) As Object Implements Range.Value
            Get
                Return GetValues(False)
            End Get
            Set(v As Object)
                SetValues(v)
            End Set
        End Property
        Public Property Value2 As Object Implements Range.Value2
            Get
                Return GetValues(True)
            End Get
            Set(v As Object)
                SetValues(v)
            End Set
        End Property
        ''' <summary>One cell: its value; more: a 1-based two-dimensional array, as Excel hands it out.</summary>
        Private Function GetValues(v2 As Boolean, Optional f As Func(Of IXLCell, Object) = Nothing) As Object
            If f Is Nothing Then f = Function(c) CellValue(c, v2)
            ' The stub cuts whole-row and whole-column areas down to the used part of the sheet.
            ' For such areas Excel returns an array of the full height or width, such as 1048576
            ' rows for a whole column.
            Dim a = Clamp(Me.A)
            If a.Rows = 1 AndAlso a.Cols = 1 Then Return f(First)
            Dim arr = Array.CreateInstance(GetType(Object), {a.Rows, a.Cols}, {1, 1})
            For r = 1 To a.Rows
                For c = 1 To a.Cols
                    arr.SetValue(f(Sh.X.Cell(a.R1 + r - 1, a.C1 + c - 1)), r, c)
                Next
            Next
            Return arr
        End Function
        ''' <summary>An array fills the cells it covers (any lower bounds); a single value goes to every cell. Raises SheetChange.</summary>
        Private Sub SetValues(v As Object)
            Dim arr = TryCast(v, Array)
            If arr IsNot Nothing AndAlso arr.Rank = 2 Then
                Dim lb0 = arr.GetLowerBound(0), lb1 = arr.GetLowerBound(1)
                For r = 0 To Math.Min(A.Rows, arr.GetLength(0)) - 1
                    For c = 0 To Math.Min(A.Cols, arr.GetLength(1)) - 1
                        SetCell(Sh.X.Cell(A.R1 + r, A.C1 + c), arr.GetValue(lb0 + r, lb1 + c))
                    Next
                Next
            ElseIf arr IsNot Nothing AndAlso arr.Rank = 1 AndAlso Not TypeOf v Is Byte() Then
                For r = A.R1 To A.R2
                    For c = 0 To Math.Min(A.Cols, arr.Length) - 1
                        SetCell(Sh.X.Cell(r, A.C1 + c), arr.GetValue(arr.GetLowerBound(0) + c))
                    Next
                Next
            Else
                For Each c In CellList() : SetCell(c, v) : Next
            End If
            Changed()
        End Sub
        Public Property Formula As Object Implements Range.Formula
            Get
                Return GetValues(False, Function(c) If(c.HasFormula, "=" & c.FormulaA1, If(c.IsEmpty(), "", Convert.ToString(c.Value, CultureInfo.InvariantCulture))))
            End Get
            Set(v As Object)
                SetValues(v)
            End Set
        End Property
        Public ReadOnly Property Text As Object Implements Range.Text
            Get
                ' The stub returns only the first cell's text, formatted with the invariant
                ' culture and with no regard to column width. Excel returns Null when the cells of
                ' the range show different texts, follows the system locale, and shows #### when a
                ' number does not fit the column.
                Return CellText(First)
            End Get
        End Property
        Public Property NumberFormat As Object Implements Range.NumberFormat
            Get
                ' The stub returns the first cell's format. Excel returns Null when the cells of
                ' the range have different number formats.
                Return Fmt(First)
            End Get
            Set(v As Object)
                Styles().Apply(Sub(s) s.NumberFormat.Format = CStr(v))
            End Set
        End Property
        ''' <summary>True when every cell holds a formula, False when none does, Nothing when mixed.</summary>
        Public ReadOnly Property HasFormula As Object Implements Range.HasFormula
            Get
                Dim all = CellList().ToList()
                Dim n = all.Where(Function(c) c.HasFormula).Count()
                Return If(n = all.Count, True, If(n = 0, CObj(False), Nothing))
            End Get
        End Property

        Public ReadOnly Property Row As Integer Implements Range.Row
            Get
                Return A.R1
            End Get
        End Property
        Public ReadOnly Property Column As Integer Implements Range.Column
            Get
                Return A.C1
            End Get
        End Property
        Public ReadOnly Property Count As Integer Implements Range.Count
            Get
                If Kind = 1 Then Return A.Rows
                If Kind = 2 Then Return A.Cols
                ' The stub caps the count at Integer.MaxValue. Excel raises an overflow error from
                ' Count when a range has more cells than that, such as a whole sheet, and leaves
                ' CountLarge for such ranges.
                Return CInt(Math.Min(Integer.MaxValue, Areas.Sum(Function(q) CLng(q.Rows) * q.Cols)))
            End Get
        End Property
        Public ReadOnly Property Cells As Range Implements Range.Cells
            Get
                Return New RangeImpl(Sh, Areas, 0)
            End Get
        End Property
        Public ReadOnly Property Rows As Range Implements Range.Rows
            Get
                Return New RangeImpl(Sh, Areas, 1)
            End Get
        End Property
        Public ReadOnly Property Columns As Range Implements Range.Columns
            Get
                Return New RangeImpl(Sh, Areas, 2)
            End Get
        End Property
        Public ReadOnly Property EntireColumn As Range Implements Range.EntireColumn
            Get
                Return Sub_(New Area(1, A.C1, MaxR, A.C2), 2)
            End Get
        End Property
        Public ReadOnly Property EntireRow As Range Implements Range.EntireRow
            Get
                Return Sub_(New Area(A.R1, 1, A.R2, MaxC), 1)
            End Get
        End Property
        Public ReadOnly Property MergeArea As Range Implements Range.MergeArea
            Get
                Dim m = First.MergedRange()
                Return If(m Is Nothing, Sub_(New Area(A.R1, A.C1, A.R1, A.C1)), Sub_(Area.Of(m)))
            End Get
        End Property
        Public ReadOnly Property AreaList As Areas Implements Range.Areas
            Get
                Return New AreasImpl(Me)
            End Get
        End Property

        ' Address: also offered without arguments, for callers going through dynamic.
        Public ReadOnly Property Address As String
            Get
                Return AddressOf_(True, True)
            End Get
        End Property
        Friend Function AddressOf_External() As String
            Return "'" & Sh.Name.Replace("'", "''") & "'!" & AddressOf_(True, True)
        End Function
        Friend ReadOnly Property AddressOf_(Optional RowAbsolute As Object = Nothing, Optional ColumnAbsolute As Object = Nothing, Optional ReferenceStyle As XlReferenceStyle = XlReferenceStyle.xlA1, Optional External As Object = Nothing, Optional RelativeTo As Object = Nothing) As String Implements Range.Address
            Get
                ' The stub ignores RelativeTo. In R1C1 style it always writes absolute references
                ' and full row and column numbers. Excel writes bracketed relative offsets when
                ' RowAbsolute or ColumnAbsolute is False, and writes C1:C3 or R1:R5 for whole
                ' columns or rows.
                Dim ra = Not Given(RowAbsolute) OrElse CBool(RowAbsolute), ca = Not Given(ColumnAbsolute) OrElse CBool(ColumnAbsolute)
                Dim rs = If(ra, "$", ""), cs = If(ca, "$", "")
                Dim parts = Areas.Select(Function(q)
                                             If ReferenceStyle = XlReferenceStyle.xlR1C1 Then
                                                 Dim one = "R" & q.R1 & "C" & q.C1
                                                 Return If(q.Rows = 1 AndAlso q.Cols = 1, one, one & ":R" & q.R2 & "C" & q.C2)
                                             End If
                                             If q.R1 = 1 AndAlso q.R2 = MaxR Then Return cs & ColName(q.C1) & ":" & cs & ColName(q.C2)
                                             If q.C1 = 1 AndAlso q.C2 = MaxC Then Return rs & q.R1 & ":" & rs & q.R2
                                             Dim tl = cs & ColName(q.C1) & rs & q.R1
                                             Return If(q.Rows = 1 AndAlso q.Cols = 1, tl, tl & ":" & cs & ColName(q.C2) & rs & q.R2)
                                         End Function)
                Dim s = String.Join(",", parts)
                If Given(External) AndAlso CBool(External) Then s = "'[" & Sh.Book.Name & "]" & Sh.Name.Replace("'", "''") & "'!" & s
                Return s
            End Get
        End Property
        Public ReadOnly Property Resize(Optional RowSize As Object = Nothing, Optional ColumnSize As Object = Nothing) As Range Implements Range.Resize
            Get
                Dim r = If(Given(RowSize), CInt(RowSize), A.Rows), c = If(Given(ColumnSize), CInt(ColumnSize), A.Cols)
                ' The stub accepts a size of zero or less and builds an area from it, because Area
                ' swaps the ends. Excel raises an error for such sizes.
                Return Sub_(New Area(A.R1, A.C1, A.R1 + r - 1, A.C1 + c - 1))
            End Get
        End Property
        Public ReadOnly Property Offset(Optional RowOffset As Object = Nothing, Optional ColumnOffset As Object = Nothing) As Range Implements Range.Offset
            Get
                Dim dr = If(Given(RowOffset), CInt(RowOffset), 0), dc = If(Given(ColumnOffset), CInt(ColumnOffset), 0)
                ' The stub keeps an offset that lands outside the sheet as an area with rows or
                ' columns below 1 or beyond the limits. Excel raises an error when the shifted
                ' range would leave the sheet.
                Return New RangeImpl(Sh, Areas.Select(Function(q) New Area(q.R1 + dr, q.C1 + dc, q.R2 + dr, q.C2 + dc)).ToList(), Kind)
            End Get
        End Property
        ''' <summary>Ctrl+arrow from the top-left cell: to the edge of the block of filled cells, or to the next filled cell, or to the sheet's edge.</summary>
        ' End(direction): also offered as an indexer object, for callers going through dynamic.
        Public ReadOnly Property [End] As RangeIndexer
            Get
                Return New RangeIndexer(Function(d, unused) EndAt(CType(d, XlDirection)))
            End Get
        End Property
        Private ReadOnly Property EndAt(Direction As XlDirection) As Range Implements Range.End
            Get
                Dim dr = 0, dc = 0
                Select Case Direction
                    Case XlDirection.xlUp : dr = -1
                    Case XlDirection.xlDown : dr = 1
                    Case XlDirection.xlToLeft : dc = -1
                    Case Else : dc = 1
                End Select
                Dim lastR = If(Sh.X.LastRowUsed()?.RowNumber(), 0), lastC = If(Sh.X.LastColumnUsed()?.ColumnNumber(), 0)
                Dim filled = Function(r As Integer, c As Integer) Not Sh.X.Cell(r, c).IsEmpty()
                Dim inside = Function(r As Integer, c As Integer) r >= 1 AndAlso r <= MaxR AndAlso c >= 1 AndAlso c <= MaxC
                Dim rr = A.R1, cc = A.C1
                If dr < 0 AndAlso rr > lastR + 1 Then rr = lastR + 1
                If dc < 0 AndAlso cc > lastC + 1 Then cc = lastC + 1
                If Not inside(rr + dr, cc + dc) Then Return Sub_(New Area(rr, cc, rr, cc))
                If filled(rr, cc) AndAlso filled(rr + dr, cc + dc) Then
                    While inside(rr + dr, cc + dc) AndAlso filled(rr + dr, cc + dc) : rr += dr : cc += dc : End While
                Else
                    Do
                        rr += dr : cc += dc
                        If (dr > 0 AndAlso rr > lastR) Then rr = MaxR : Exit Do
                        If (dc > 0 AndAlso cc > lastC) Then cc = MaxC : Exit Do
                    Loop While inside(rr + dr, cc + dc) AndAlso Not filled(rr, cc)
                End If
                Return Sub_(New Area(rr, cc, rr, cc))
            End Get
        End Property

        Public ReadOnly Property Font As Font Implements Range.Font
            Get
                Return New FontImpl(Styles())
            End Get
        End Property
        Public ReadOnly Property Interior As Interior Implements Range.Interior
            Get
                Return New InteriorImpl(Styles())
            End Get
        End Property
        Public ReadOnly Property Borders As Borders Implements Range.Borders
            Get
                Return New BordersImpl(Me)
            End Get
        End Property
        Public ReadOnly Property Validation As Validation Implements Range.Validation
            Get
                Return New ValidationImpl(Me)
            End Get
        End Property
        Public ReadOnly Property FormatConditions As FormatConditions Implements Range.FormatConditions
            Get
                Return New FormatConditionsImpl(Me)
            End Get
        End Property
        Public ReadOnly Property Comment As Comment Implements Range.Comment
            Get
                Return If(First.HasComment, New CommentImpl(Sh, First), Nothing)
            End Get
        End Property
        Public Function AddComment(Optional Text As Object = Nothing) As Comment Implements Range.AddComment
            If First.HasComment Then Throw New COMException("Application-defined or object-defined error", &H800A03EC)
            First.Comment.AddText(If(Given(Text), CStr(Text), ""))
            Return New CommentImpl(Sh, First)
        End Function

        Public Property HorizontalAlignment As Object Implements Range.HorizontalAlignment
            Get
                Select Case First.Style.Alignment.Horizontal
                    Case XLAlignmentHorizontalValues.Center : Return XlHAlign.xlHAlignCenter
                    Case XLAlignmentHorizontalValues.Left : Return XlHAlign.xlHAlignLeft
                    Case XLAlignmentHorizontalValues.Right : Return XlHAlign.xlHAlignRight
                    Case XLAlignmentHorizontalValues.Justify : Return XlHAlign.xlHAlignJustify
                    Case XLAlignmentHorizontalValues.Distributed : Return XlHAlign.xlHAlignDistributed
                    Case XLAlignmentHorizontalValues.Fill : Return XlHAlign.xlHAlignFill
                    Case XLAlignmentHorizontalValues.CenterContinuous : Return XlHAlign.xlHAlignCenterAcrossSelection
                    Case Else : Return XlHAlign.xlHAlignGeneral
                End Select
            End Get
            Set(v As Object)
                Dim h = XLAlignmentHorizontalValues.General
                Select Case CInt(v)
                    Case -4108 : h = XLAlignmentHorizontalValues.Center
                    Case -4131 : h = XLAlignmentHorizontalValues.Left
                    Case -4152 : h = XLAlignmentHorizontalValues.Right
                    Case -4130 : h = XLAlignmentHorizontalValues.Justify
                    Case -4117 : h = XLAlignmentHorizontalValues.Distributed
                    Case 5 : h = XLAlignmentHorizontalValues.Fill
                    Case 7 : h = XLAlignmentHorizontalValues.CenterContinuous
                End Select
                Styles().Apply(Sub(s) s.Alignment.Horizontal = h)
            End Set
        End Property
        Public Property VerticalAlignment As Object Implements Range.VerticalAlignment
            Get
                Select Case First.Style.Alignment.Vertical
                    Case XLAlignmentVerticalValues.Top : Return XlVAlign.xlVAlignTop
                    Case XLAlignmentVerticalValues.Center : Return XlVAlign.xlVAlignCenter
                    Case XLAlignmentVerticalValues.Justify : Return XlVAlign.xlVAlignJustify
                    Case XLAlignmentVerticalValues.Distributed : Return XlVAlign.xlVAlignDistributed
                    Case Else : Return XlVAlign.xlVAlignBottom
                End Select
            End Get
            Set(v As Object)
                Dim h = XLAlignmentVerticalValues.Bottom
                Select Case CInt(v)
                    Case -4160 : h = XLAlignmentVerticalValues.Top
                    Case -4108 : h = XLAlignmentVerticalValues.Center
                    Case -4130 : h = XLAlignmentVerticalValues.Justify
                    Case -4117 : h = XLAlignmentVerticalValues.Distributed
                End Select
                Styles().Apply(Sub(s) s.Alignment.Vertical = h)
            End Set
        End Property
        Public Property WrapText As Object Implements Range.WrapText
            Get
                Return First.Style.Alignment.WrapText
            End Get
            Set(v As Object)
                Styles().Apply(Sub(s) s.Alignment.WrapText = CBool(v))
            End Set
        End Property
        Public Property MergeCells As Object Implements Range.MergeCells
            Get
                Return First.IsMerged()
            End Get
            Set(v As Object)
                If CBool(v) Then Merge() Else UnMerge()
            End Set
        End Property
        Public Property ColumnWidth As Object Implements Range.ColumnWidth
            Get
                ' The stub reads the first column's width. Excel returns Null when the columns of
                ' the range differ in width.
                Return Sh.X.Column(A.C1).Width
            End Get
            Set(v As Object)
                For c = A.C1 To Clamp(A).C2 : Sh.X.Column(c).Width = CDbl(v) : Next
            End Set
        End Property
        Public Property RowHeight As Object Implements Range.RowHeight
            Get
                ' The stub reads the first row's height. Excel returns Null when the rows of the
                ' range differ in height.
                Return Sh.X.Row(A.R1).Height
            End Get
            Set(v As Object)
                For r = A.R1 To Clamp(A).R2 : Sh.X.Row(r).Height = CDbl(v) : Next
            End Set
        End Property
        ' Positions and sizes in points: a column of width w characters is w*7+5 pixels, a pixel 0.75 point.
        Private Function ColPts(c1 As Integer, c2 As Integer) As Double
            Dim s = 0.0
            For c = c1 To c2 : s += Math.Truncate(Sh.X.Column(c).Width * 7 + 5) * 0.75 : Next
            Return s
        End Function
        Private Function RowPts(r1 As Integer, r2 As Integer) As Double
            Dim s = 0.0
            For r = r1 To r2 : s += Sh.X.Row(r).Height : Next
            Return s
        End Function
        Public ReadOnly Property Left As Object Implements Range.Left
            Get
                Return ColPts(1, A.C1 - 1)
            End Get
        End Property
        Public ReadOnly Property Top As Object Implements Range.Top
            Get
                Return RowPts(1, A.R1 - 1)
            End Get
        End Property
        Public ReadOnly Property Width As Object Implements Range.Width
            Get
                Return ColPts(A.C1, Clamp(A).C2)
            End Get
        End Property
        Public ReadOnly Property Height As Object Implements Range.Height
            Get
                Return RowPts(A.R1, Clamp(A).R2)
            End Get
        End Property
        ''' <summary>A manual page break above the range's first row (xlPageBreakManual) or none.</summary>
        Public Property PageBreak As Object Implements Range.PageBreak
            Get
                ' The stub reports only manual breaks or none. Excel can also report
                ' xlPageBreakAutomatic for breaks it places itself.
                Return If(Sh.X.PageSetup.RowBreaks.Contains(A.R1 - 1), XlPageBreak.xlPageBreakManual, XlPageBreak.xlPageBreakNone)
            End Get
            Set(v As Object)
                Sh.X.PageSetup.RowBreaks.Remove(A.R1 - 1)
                If CInt(v) = XlPageBreak.xlPageBreakManual Then Sh.X.PageSetup.AddHorizontalPageBreak(A.R1 - 1)
            End Set
        End Property

        ''' <summary>Makes this the selection (activating its sheet), its first cell the active cell; raises SheetSelectionChange.</summary>
        Public Function [Select]() As Object Implements Range.Select
            Sh.Activate()
            Sh.Sel = Me
            Sh.Act = Sub_(New Area(A.R1, A.C1, A.R1, A.C1))
            Sh.App.OnSelect(Sh, Me)
            Return True
        End Function
        Public Function Activate() As Object Implements Range.Activate
            If Sh.Book.ActiveWs Is Sh AndAlso Areas.Count = 1 AndAlso A.Rows = 1 AndAlso A.Cols = 1 AndAlso Sh.Sel.Areas.Any(Function(q) q.Has(A.R1, A.C1)) Then
                Sh.Act = Me
                Return True
            End If
            Return [Select]()
        End Function
        ''' <summary>With a destination: copies values, formulas and formats there. Without: remembers the range for PasteSpecial.</summary>
        Public Function Copy(Optional Destination As Object = Nothing) As Object Implements Range.Copy
            If Not Given(Destination) Then
                Sh.App.Clip = Me
                Return True
            End If
            Dim d = CType(Destination, RangeImpl)
            X.CopyTo(d.Sh.X.Cell(d.A.R1, d.A.C1))
            d.Sh.App.OnChange(d.Sh, New RangeImpl(d.Sh, New Area(d.A.R1, d.A.C1, d.A.R1 + A.Rows - 1, d.A.C1 + A.Cols - 1)))
            Return True
        End Function
        ''' <summary>Pastes the copied range here: all, values, formats or column widths (optionally transposed).</summary>
        Public Function PasteSpecial(Optional Paste As XlPasteType = XlPasteType.xlPasteAll, Optional Operation As XlPasteSpecialOperation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, Optional SkipBlanks As Object = Nothing, Optional Transpose As Object = Nothing) As Object Implements Range.PasteSpecial
            Dim src = Sh.App.Clip
            If src Is Nothing Then Throw New COMException("PasteSpecial method of Range class failed", &H800A03EC)
            ' The stub ignores Operation: pasted values replace the target cells. Excel adds,
            ' subtracts, multiplies or divides by the target values when an operation is given.
            Dim tr = Given(Transpose) AndAlso CBool(Transpose), skip = Given(SkipBlanks) AndAlso CBool(SkipBlanks)
            Dim s = src.Clamp(src.A)
            If Paste = XlPasteType.xlPasteColumnWidths Then
                For c = 0 To s.Cols - 1 : Sh.X.Column(A.C1 + c).Width = src.Sh.X.Column(s.C1 + c).Width : Next
                Return True
            End If
            If Paste = XlPasteType.xlPasteAll AndAlso Not tr AndAlso Not skip Then
                src.X.CopyTo(Sh.X.Cell(A.R1, A.C1))
            Else
                For r = 0 To s.Rows - 1
                    For c = 0 To s.Cols - 1
                        Dim sc = src.Sh.X.Cell(s.R1 + r, s.C1 + c)
                        If skip AndAlso sc.IsEmpty() Then Continue For
                        Dim dc = If(tr, Sh.X.Cell(A.R1 + c, A.C1 + r), Sh.X.Cell(A.R1 + r, A.C1 + c))
                        ' Every paste type other than values, formats, column widths and all goes
                        ' through this branch. There it writes formulas or values and also copies
                        ' the source style, so xlPasteFormulas carries formats here. In Excel,
                        ' xlPasteFormulas leaves the target's formats as they are.
                        If Paste <> XlPasteType.xlPasteFormats Then SetCell(dc, If(Paste = XlPasteType.xlPasteValues, CellValue(sc, False), If(sc.HasFormula, "=" & sc.FormulaA1, CellValue(sc, False))))
                        If Paste <> XlPasteType.xlPasteValues Then dc.Style = sc.Style
                    Next
                Next
            End If
            If Paste <> XlPasteType.xlPasteFormats Then Changed()
            Return True
        End Function
        ''' <summary>Inserts whole rows/columns, or cells shifting the others down (default) or right.</summary>
        Public Function Insert(Optional Shift As Object = Nothing, Optional CopyOrigin As Object = Nothing) As Object Implements Range.Insert
            If A.C1 = 1 AndAlso A.C2 = MaxC Then
                Sh.X.Row(A.R1).InsertRowsAbove(A.Rows)
            ElseIf A.R1 = 1 AndAlso A.R2 = MaxR Then
                Sh.X.Column(A.C1).InsertColumnsBefore(A.Cols)
            ElseIf Given(Shift) AndAlso CInt(Shift) = XlInsertShiftDirection.xlShiftToRight Then
                X.InsertColumnsBefore(A.Cols)
            Else
                ' Without Shift the stub always shifts cells down. Excel decides from the shape of
                ' the range when Shift is omitted.
                X.InsertRowsAbove(A.Rows)
            End If
            Return True
        End Function
        ''' <summary>Deletes whole rows/columns, or cells shifting the others up (default) or left.</summary>
        Public Function Delete(Optional Shift As Object = Nothing) As Object Implements Range.Delete
            If A.C1 = 1 AndAlso A.C2 = MaxC Then
                Sh.X.Rows(A.R1, A.R2).Delete()
            ElseIf A.R1 = 1 AndAlso A.R2 = MaxR Then
                Sh.X.Columns(A.C1, A.C2).Delete()
            Else
                ' Without Shift the stub always shifts cells up. Excel decides from the shape of
                ' the range when Shift is omitted.
                X.Delete(If(Given(Shift) AndAlso CInt(Shift) = XlDeleteShiftDirection.xlShiftToLeft, XLShiftDeletedCells.ShiftCellsLeft, XLShiftDeletedCells.ShiftCellsUp))
            End If
            Return True
        End Function
        Public Function Clear() As Object Implements Range.Clear
            For Each q In Areas : Sh.X.Range(q.R1, q.C1, Clamp(q).R2, Clamp(q).C2).Clear() : Next
            Changed()
            Return True
        End Function
        Public Function ClearContents() As Object Implements Range.ClearContents
            For Each q In Areas : Sh.X.Range(q.R1, q.C1, Clamp(q).R2, Clamp(q).C2).Clear(XLClearOptions.Contents) : Next
            Changed()
            Return True
        End Function
        Public Function ClearFormats() As Object Implements Range.ClearFormats
            For Each q In Areas : Sh.X.Range(q.R1, q.C1, Clamp(q).R2, Clamp(q).C2).Clear(XLClearOptions.AllFormats) : Next
            Return True
        End Function
        ''' <summary>Fits row heights (Rows) or column widths (anything else) to the contents.</summary>
        Public Function AutoFit() As Object Implements Range.AutoFit
            Dim q = Clamp(A)
            Try
                ' The stub fits column widths for any range that was not taken through Rows. Excel
                ' raises "AutoFit method of Range class failed" unless the range is made of whole
                ' rows or columns, or was taken through Rows or Columns.
                If Kind = 1 Then
                    For r = q.R1 To q.R2 : Sh.X.Row(r).AdjustToContents() : Next
                Else
                    For c = q.C1 To q.C2 : Sh.X.Column(c).AdjustToContents(q.R1, q.R2) : Next
                End If
            Catch ex As Exception
                ' Measuring text needs fonts; without them the sizes stay as they are.
            End Try
            Return True
        End Function
        Public Function Merge(Optional Across As Object = Nothing) As Object Implements Range.Merge
            If Given(Across) AndAlso CBool(Across) Then
                For r = A.R1 To A.R2 : Sh.X.Range(r, A.C1, r, A.C2).Merge() : Next
            Else
                X.Merge()
            End If
            Return True
        End Function
        Public Sub UnMerge() Implements Range.UnMerge
            For Each m In Sh.X.MergedRanges.Where(Function(q) X.Intersects(q)).ToList() : m.Unmerge() : Next
        End Sub
        Public Function BorderAround(Optional LineStyle As Object = Nothing, Optional Weight As XlBorderWeight = XlBorderWeight.xlThin, Optional ColorIndex As XlColorIndex = XlColorIndex.xlColorIndexAutomatic, Optional Color As Object = Nothing) As Object Implements Range.BorderAround
            Dim st = BorderImpl.StyleFor(If(Given(LineStyle), CInt(LineStyle), 1), Weight)
            X.Style.Border.OutsideBorder = st
            If Given(Color) Then X.Style.Border.OutsideBorderColor = FromBgr(Color)
            Return True
        End Function
        ''' <summary>The cells of one kind (constants, formulas, blanks, visible, with validation) as areas; throws when there are none, as Excel does.</summary>
        Public Function SpecialCells(Type As XlCellType, Optional Value As Object = Nothing) As Range Implements Range.SpecialCells
            Dim scope = If(Count = 1, CType(Sh.UsedRange, RangeImpl), Me)
            Dim want = If(Given(Value), CInt(Value), 23)
            Dim kindOk = Function(c As IXLCell) As Boolean
                             Dim v = CellValue(c, True)
                             Dim k = If(TypeOf v Is Integer, 16, If(TypeOf v Is Boolean, 4, If(TypeOf v Is String, 2, 1)))
                             Return (want And k) <> 0
                         End Function
            Dim test As Func(Of IXLCell, Boolean)
            Select Case Type
                Case XlCellType.xlCellTypeConstants : test = Function(c) Not c.HasFormula AndAlso Not c.IsEmpty() AndAlso kindOk(c)
                Case XlCellType.xlCellTypeFormulas : test = Function(c) c.HasFormula AndAlso kindOk(c)
                Case XlCellType.xlCellTypeBlanks : test = Function(c) c.IsEmpty()
                Case XlCellType.xlCellTypeVisible : test = Function(c) Not c.WorksheetRow().IsHidden AndAlso Not c.WorksheetColumn().IsHidden
                Case XlCellType.xlCellTypeAllValidation : test = Function(c) Sh.X.DataValidations.Any(Function(d) d.Ranges.Any(Function(q) q.Contains(c)))
                Case Else : Throw New COMException("SpecialCells method of Range class failed", &H800A03EC)
            End Select
            Dim found As New List(Of Area)
            For Each q In scope.Areas
                Dim a = Clamp(q)
                For r = a.R1 To a.R2
                    Dim start = 0
                    For c = a.C1 To a.C2 + 1
                        Dim ok = c <= a.C2 AndAlso test(Sh.X.Cell(r, c))
                        If ok AndAlso start = 0 Then start = c
                        ' The stub gives one area per run of matching cells in each row. For a
                        ' 5-row by 3-column block of constants it returns five areas. Excel joins
                        ' such runs into larger rectangles, so Areas.Count here can be higher than
                        ' in Excel.
                        If Not ok AndAlso start > 0 Then found.Add(New Area(r, start, r, c - 1)) : start = 0
                    Next
                Next
            Next
            If found.Count = 0 Then Throw NoCells()
            Return New RangeImpl(Sh, found)
        End Function

        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Dim items As IEnumerable(Of RangeImpl)
            If Kind = 1 Then
                items = Areas.SelectMany(Function(q) Enumerable.Range(q.R1, Clamp(q).Rows).Select(Function(r) Sub_(New Area(r, q.C1, r, q.C2), 1)))
            ElseIf Kind = 2 Then
                items = Areas.SelectMany(Function(q) Enumerable.Range(q.C1, Clamp(q).Cols).Select(Function(c) Sub_(New Area(q.R1, c, q.R2, c), 2)))
            Else
                items = CellList().Select(Function(c) Sub_(New Area(c.Address.RowNumber, c.Address.ColumnNumber, c.Address.RowNumber, c.Address.ColumnNumber)))
            End If
            Return items.GetEnumerator()
        End Function
    End Class

    Public Class AreasImpl
        Implements Areas
        Private ReadOnly R As RangeImpl
        Friend Sub New(r As RangeImpl)
            Me.R = r
        End Sub
        Public ReadOnly Property Count As Integer Implements Areas.Count
            Get
                Return R.Areas.Count
            End Get
        End Property
        Default Public ReadOnly Property Item(Index As Integer) As Range Implements Areas.Item
            Get
                Return New RangeImpl(R.Sh, R.Areas(Index - 1))
            End Get
        End Property
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return R.Areas.Select(Function(a) New RangeImpl(R.Sh, a)).GetEnumerator()
        End Function
    End Class

    Public Class FontImpl
        Implements Font
        Private ReadOnly S As StyleRef
        Friend Sub New(s As StyleRef)
            Me.S = s
        End Sub
        Public Property Bold As Object Implements Font.Bold
            Get
                ' The stub reads the first cell's font here and in the other getters below. Excel
                ' returns Null when the cells of the range differ in that attribute.
                Return S.Read().Font.Bold
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Font.Bold = CBool(v))
            End Set
        End Property
        Public Property Italic As Object Implements Font.Italic
            Get
                Return S.Read().Font.Italic
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Font.Italic = CBool(v))
            End Set
        End Property
        Public Property Underline As Object Implements Font.Underline
            Get
                ' The stub reads any kind of underline as single (2) and writes every value other
                ' than none (-4142) as single. Excel keeps double and accounting underlines apart,
                ' such as xlUnderlineStyleDouble.
                Return If(S.Read().Font.Underline = XLFontUnderlineValues.None, -4142, 2)
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Font.Underline = If(CInt(v) = -4142, XLFontUnderlineValues.None, XLFontUnderlineValues.Single))
            End Set
        End Property
        Public Property Name As Object Implements Font.Name
            Get
                Return S.Read().Font.FontName
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Font.FontName = CStr(v))
            End Set
        End Property
        Public Property Size As Object Implements Font.Size
            Get
                Return S.Read().Font.FontSize
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Font.FontSize = CDbl(v))
            End Set
        End Property
        Public Property Color As Object Implements Font.Color
            Get
                Return ToBgr(S.Read().Font.FontColor)
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Font.FontColor = FromBgr(v))
            End Set
        End Property
        Public Property ColorIndex As Object Implements Font.ColorIndex
            Get
                Dim c = S.Read().Font.FontColor
                Return If(c.ColorType = XLColorType.Indexed AndAlso c.Indexed >= 8 AndAlso c.Indexed < 64, c.Indexed - 7, XlColorIndex.xlColorIndexAutomatic)
            End Get
            Set(v As Object)
                Dim n = CInt(v)
                S.Apply(Sub(x) x.Font.FontColor = If(n < 1, XLColor.Black, XLColor.FromIndex(n + 7)))
            End Set
        End Property
    End Class

    Public Class InteriorImpl
        Implements Interior
        Private ReadOnly S As StyleRef
        Friend Sub New(s As StyleRef)
            Me.S = s
        End Sub
        ''' <summary>No fill reads as white (16777215), as in Excel.</summary>
        Public Property Color As Object Implements Interior.Color
            Get
                Dim f = S.Read().Fill
                If f.PatternType = XLFillPatternValues.None Then Return 16777215
                Return ToBgr(f.BackgroundColor)
            End Get
            Set(v As Object)
                S.Apply(Sub(x) x.Fill.BackgroundColor = FromBgr(v))
            End Set
        End Property
        Public Property ColorIndex As Object Implements Interior.ColorIndex
            Get
                Dim f = S.Read().Fill
                If f.PatternType = XLFillPatternValues.None Then Return XlColorIndex.xlColorIndexNone
                Return If(f.BackgroundColor.ColorType = XLColorType.Indexed AndAlso f.BackgroundColor.Indexed >= 8, f.BackgroundColor.Indexed - 7, XlColorIndex.xlColorIndexAutomatic)
            End Get
            Set(v As Object)
                Dim n = CInt(v)
                S.Apply(Sub(x)
                            If n < 1 Then x.Fill.PatternType = XLFillPatternValues.None Else x.Fill.BackgroundColor = XLColor.FromIndex(n + 7)
                        End Sub)
            End Set
        End Property
        Public Property Pattern As Object Implements Interior.Pattern
            Get
                ' The stub reads any fill pattern as solid (1). Excel returns the constant of the
                ' actual pattern.
                Return If(S.Read().Fill.PatternType = XLFillPatternValues.None, -4142, 1)
            End Get
            Set(v As Object)
                ' The stub acts only on xlPatternNone and ignores every other value. Excel applies
                ' the pattern it is given, such as xlSolid.
                If CInt(v) = -4142 Then S.Apply(Sub(x) x.Fill.PatternType = XLFillPatternValues.None)
            End Set
        End Property
    End Class

    ''' <summary>Borders(index): an edge of the range or the lines inside it. Borders itself sets all of them.</summary>
    Public Class BordersImpl
        Implements Borders
        Private ReadOnly R As RangeImpl
        Friend Sub New(r As RangeImpl)
            Me.R = r
        End Sub
        Private ReadOnly Idx As XlBordersIndex() = {XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlInsideVertical, XlBordersIndex.xlInsideHorizontal}
        Default Public ReadOnly Property Item(Index As XlBordersIndex) As Border Implements Borders.Item
            Get
                Return New BorderImpl(R, Index)
            End Get
        End Property
        Public Property LineStyle As Object Implements Borders.LineStyle
            Get
                ' The stub reads the top edge only. Excel returns Null when the borders of the
                ' range differ.
                Return Item(XlBordersIndex.xlEdgeTop).LineStyle
            End Get
            Set(v As Object)
                For Each i In Idx : Item(i).LineStyle = v : Next
            End Set
        End Property
        Public Property Weight As Object Implements Borders.Weight
            Get
                Return Item(XlBordersIndex.xlEdgeTop).Weight
            End Get
            Set(v As Object)
                For Each i In Idx : Item(i).Weight = v : Next
            End Set
        End Property
        Public Property Color As Object Implements Borders.Color
            Get
                Return Item(XlBordersIndex.xlEdgeTop).Color
            End Get
            Set(v As Object)
                For Each i In Idx : Item(i).Color = v : Next
            End Set
        End Property
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return Idx.Select(Function(i) Item(i)).GetEnumerator()
        End Function
    End Class

    Public Class BorderImpl
        Implements Border
        Private ReadOnly R As RangeImpl
        Private ReadOnly Index As XlBordersIndex
        Friend Sub New(r As RangeImpl, index As XlBordersIndex)
            Me.R = r : Me.Index = index
        End Sub
        Friend Shared Function StyleFor(line As Integer, weight As Integer) As XLBorderStyleValues
            Select Case line
                Case -4142 : Return XLBorderStyleValues.None
                Case -4115 : Return If(weight = XlBorderWeight.xlMedium, XLBorderStyleValues.MediumDashed, XLBorderStyleValues.Dashed)
                Case -4118 : Return XLBorderStyleValues.Dotted
                Case -4119 : Return XLBorderStyleValues.Double
            End Select
            Select Case weight
                Case XlBorderWeight.xlHairline : Return XLBorderStyleValues.Hair
                Case XlBorderWeight.xlMedium : Return XLBorderStyleValues.Medium
                Case XlBorderWeight.xlThick : Return XLBorderStyleValues.Thick
                Case Else : Return XLBorderStyleValues.Thin
            End Select
        End Function
        ' Each side is (cells it applies to, the side of those cells).
        Private Iterator Function Sides() As IEnumerable(Of Tuple(Of IXLRange, Integer))
            Dim a = R.Clamp(R.A), ws = R.Sh.X
            Select Case Index
                Case XlBordersIndex.xlEdgeLeft : Yield Tuple.Create(ws.Range(a.R1, a.C1, a.R2, a.C1), 0)
                Case XlBordersIndex.xlEdgeTop : Yield Tuple.Create(ws.Range(a.R1, a.C1, a.R1, a.C2), 1)
                Case XlBordersIndex.xlEdgeBottom : Yield Tuple.Create(ws.Range(a.R2, a.C1, a.R2, a.C2), 2)
                Case XlBordersIndex.xlEdgeRight : Yield Tuple.Create(ws.Range(a.R1, a.C2, a.R2, a.C2), 3)
                Case XlBordersIndex.xlInsideVertical : If a.C2 > a.C1 Then Yield Tuple.Create(ws.Range(a.R1, a.C1, a.R2, a.C2 - 1), 3)
                Case XlBordersIndex.xlInsideHorizontal : If a.R2 > a.R1 Then Yield Tuple.Create(ws.Range(a.R1, a.C1, a.R2 - 1, a.C2), 2)
            End Select
        End Function
        Private Function Get_() As XLBorderStyleValues
            Dim b = R.Sh.X.Cell(R.A.R1, R.A.C1).Style.Border
            Select Case Index
                Case XlBordersIndex.xlEdgeLeft : Return b.LeftBorder
                Case XlBordersIndex.xlEdgeTop : Return b.TopBorder
                Case XlBordersIndex.xlEdgeRight, XlBordersIndex.xlInsideVertical : Return b.RightBorder
                Case Else : Return b.BottomBorder
            End Select
        End Function
        Private Sub Set_(st As XLBorderStyleValues?, col As XLColor)
            For Each s In Sides()
                Dim b = s.Item1.Style.Border
                Select Case s.Item2
                    Case 0 : If st.HasValue Then b.LeftBorder = st.Value Else b.LeftBorderColor = col
                    Case 1 : If st.HasValue Then b.TopBorder = st.Value Else b.TopBorderColor = col
                    Case 2 : If st.HasValue Then b.BottomBorder = st.Value Else b.BottomBorderColor = col
                    Case Else : If st.HasValue Then b.RightBorder = st.Value Else b.RightBorderColor = col
                End Select
            Next
        End Sub
        Public Property LineStyle As Object Implements Border.LineStyle
            Get
                Select Case Get_()
                    Case XLBorderStyleValues.None : Return XlLineStyle.xlLineStyleNone
                    Case XLBorderStyleValues.Dashed, XLBorderStyleValues.MediumDashed : Return XlLineStyle.xlDash
                    Case XLBorderStyleValues.Dotted : Return XlLineStyle.xlDot
                    Case XLBorderStyleValues.Double : Return XlLineStyle.xlDouble
                    Case Else : Return XlLineStyle.xlContinuous
                End Select
            End Get
            Set(v As Object)
                Set_(StyleFor(CInt(v), If(Get_() = XLBorderStyleValues.None, XlBorderWeight.xlThin, CInt(Weight))), Nothing)
            End Set
        End Property
        Public Property Weight As Object Implements Border.Weight
            Get
                Select Case Get_()
                    Case XLBorderStyleValues.Hair : Return XlBorderWeight.xlHairline
                    Case XLBorderStyleValues.Medium, XLBorderStyleValues.MediumDashed : Return XlBorderWeight.xlMedium
                    Case XLBorderStyleValues.Thick : Return XlBorderWeight.xlThick
                    Case Else : Return XlBorderWeight.xlThin
                End Select
            End Get
            Set(v As Object)
                Set_(StyleFor(If(Get_() = XLBorderStyleValues.None, 1, CInt(LineStyle)), CInt(v)), Nothing)
            End Set
        End Property
        Public Property Color As Object Implements Border.Color
            Get
                Dim b = R.Sh.X.Cell(R.A.R1, R.A.C1).Style.Border
                ' The stub reads the first cell's bottom colour for every index other than left
                ' and top, the right edge and inside lines included. Excel reports the colour of
                ' the border that was asked for.
                Return ToBgr(If(Index = XlBordersIndex.xlEdgeLeft, b.LeftBorderColor, If(Index = XlBordersIndex.xlEdgeTop, b.TopBorderColor, b.BottomBorderColor)))
            End Get
            Set(v As Object)
                Set_(Nothing, FromBgr(v))
            End Set
        End Property
    End Class

    ''' <summary>The data validation covering the range's first cell, held by ClosedXML.</summary>
    Public Class ValidationImpl
        Implements Validation
        Private ReadOnly R As RangeImpl
        Friend Sub New(r As RangeImpl)
            Me.R = r
        End Sub
        Private Function Find() As IXLDataValidation
            Dim c = R.Sh.X.Cell(R.A.R1, R.A.C1)
            Return R.Sh.X.DataValidations.FirstOrDefault(Function(d) d.Ranges.Any(Function(q) q.Contains(c)))
        End Function
        Private Function Need() As IXLDataValidation
            Dim d = Find()
            If d Is Nothing Then Throw New COMException("Application-defined or object-defined error", &H800A03EC)
            Return d
        End Function
        Private Function Make() As IXLDataValidation
            Return If(Find(), R.X.SetDataValidation())
        End Function
        Public ReadOnly Property Type As Integer Implements Validation.Type
            Get
                Return Array.IndexOf({XLAllowedValues.AnyValue, XLAllowedValues.WholeNumber, XLAllowedValues.Decimal, XLAllowedValues.List, XLAllowedValues.Date, XLAllowedValues.Time, XLAllowedValues.TextLength, XLAllowedValues.Custom}, Need().AllowedValues)
            End Get
        End Property
        Public ReadOnly Property Formula1 As String Implements Validation.Formula1
            Get
                Dim d = Need()
                Dim v = If(d.AllowedValues = XLAllowedValues.List OrElse d.AllowedValues = XLAllowedValues.Custom OrElse d.Operator <> XLOperator.Between, d.Value, d.MinValue)
                If d.AllowedValues = XLAllowedValues.List AndAlso v.StartsWith("""") Then Return v.Trim(""""c)
                Return "=" & v
            End Get
        End Property
        Public ReadOnly Property Formula2 As String Implements Validation.Formula2
            Get
                Return "=" & Need().MaxValue
            End Get
        End Property
        Public Property ErrorMessage As String Implements Validation.ErrorMessage
            Get
                Return Need().ErrorMessage
            End Get
            Set(v As String)
                Make().ErrorMessage = v
            End Set
        End Property
        Public Property ErrorTitle As String Implements Validation.ErrorTitle
            Get
                Return Need().ErrorTitle
            End Get
            Set(v As String)
                Make().ErrorTitle = v
            End Set
        End Property
        Public Property InputMessage As String Implements Validation.InputMessage
            Get
                Return Need().InputMessage
            End Get
            Set(v As String)
                Make().InputMessage = v
            End Set
        End Property
        Public Property InputTitle As String Implements Validation.InputTitle
            Get
                Return Need().InputTitle
            End Get
            Set(v As String)
                Make().InputTitle = v
            End Set
        End Property
        Public Property IgnoreBlank As Boolean Implements Validation.IgnoreBlank
            Get
                Return Need().IgnoreBlanks
            End Get
            Set(v As Boolean)
                Make().IgnoreBlanks = v
            End Set
        End Property
        Public Property InCellDropdown As Boolean Implements Validation.InCellDropdown
            Get
                Return Need().InCellDropdown
            End Get
            Set(v As Boolean)
                Make().InCellDropdown = v
            End Set
        End Property
        Public Property ShowError As Boolean Implements Validation.ShowError
            Get
                Return Need().ShowErrorMessage
            End Get
            Set(v As Boolean)
                Make().ShowErrorMessage = v
            End Set
        End Property
        Public Property ShowInput As Boolean Implements Validation.ShowInput
            Get
                Return Need().ShowInputMessage
            End Get
            Set(v As Boolean)
                Make().ShowInputMessage = v
            End Set
        End Property
        ''' <summary>Type and formulas as Excel takes them: a list is "a,b,c" or "=$A$1:$A$9"; numbers, dates and lengths use Operator (default between).</summary>
        Public Sub Add(Type As XlDVType, Optional AlertStyle As Object = Nothing, Optional [Operator] As Object = Nothing, Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing) Implements Validation.Add
            Dim d = R.X.SetDataValidation()
            Dim f1 = If(Given(Formula1), Convert.ToString(Formula1, CultureInfo.InvariantCulture), ""), f2 = If(Given(Formula2), Convert.ToString(Formula2, CultureInfo.InvariantCulture), "")
            Dim raw = Function(f As String) If(f.StartsWith("="), f.Substring(1), f)
            Select Case Type
                Case XlDVType.xlValidateList
                    If f1.StartsWith("=") Then d.AllowedValues = XLAllowedValues.List : d.Value = raw(f1) Else d.List(f1, True)
                Case XlDVType.xlValidateCustom
                    d.Custom(raw(f1))
                Case XlDVType.xlValidateInputOnly
                    d.AllowedValues = XLAllowedValues.AnyValue
                Case Else
                    d.AllowedValues = {XLAllowedValues.AnyValue, XLAllowedValues.WholeNumber, XLAllowedValues.Decimal, XLAllowedValues.List, XLAllowedValues.Date, XLAllowedValues.Time, XLAllowedValues.TextLength}(Type)
                    Dim op = If(Given([Operator]), CInt([Operator]), 1)
                    d.Operator = {XLOperator.Between, XLOperator.Between, XLOperator.NotBetween, XLOperator.EqualTo, XLOperator.NotEqualTo, XLOperator.GreaterThan, XLOperator.LessThan, XLOperator.EqualOrGreaterThan, XLOperator.EqualOrLessThan}(op)
                    If op <= 2 Then d.MinValue = raw(f1) : d.MaxValue = raw(f2) Else d.Value = raw(f1)
            End Select
            Dim st = If(Given(AlertStyle), CInt(AlertStyle), 1)
            d.ErrorStyle = If(st = 2, XLErrorStyle.Warning, If(st = 3, XLErrorStyle.Information, XLErrorStyle.Stop))
        End Sub
        Public Sub Delete() Implements Validation.Delete
            Dim x = R.X
            R.Sh.X.DataValidations.Delete(Function(d) d.Ranges.Any(Function(q) q.Intersects(x)))
        End Sub
    End Class

    ''' <summary>Conditional formats touching the range, held by ClosedXML.</summary>
    Public Class FormatConditionsImpl
        Implements FormatConditions
        Private ReadOnly R As RangeImpl
        Friend Sub New(r As RangeImpl)
            Me.R = r
        End Sub
        Private Function Mine() As List(Of IXLConditionalFormat)
            Dim x = R.X
            Return R.Sh.X.ConditionalFormats.Where(Function(f) f.Ranges.Any(Function(q) q.Intersects(x))).ToList()
        End Function
        Public ReadOnly Property Count As Integer Implements FormatConditions.Count
            Get
                Return Mine().Count
            End Get
        End Property
        Default Public ReadOnly Property Item(Index As Object) As Object Implements FormatConditions.Item
            Get
                Return New FormatConditionImpl(R.Sh, Mine()(CInt(Index) - 1))
            End Get
        End Property
        ''' <summary>xlExpression: a formula that is true; xlCellValue: a comparison (Excel's operator numbers, 1 = between).</summary>
        Public Function Add(Type As XlFormatConditionType, Optional [Operator] As Object = Nothing, Optional Formula1 As Object = Nothing, Optional Formula2 As Object = Nothing) As Object Implements FormatConditions.Add
            Dim cf = R.X.AddConditionalFormat()
            Dim raw = Function(f As Object) If(Given(f), Convert.ToString(f, CultureInfo.InvariantCulture).TrimStart("="c), "")
            Dim f1 = raw(Formula1), f2 = raw(Formula2)
            If Type = XlFormatConditionType.xlExpression Then
                cf.WhenIsTrue(f1)
            Else
                Select Case If(Given([Operator]), CInt([Operator]), 1)
                    Case 2 : cf.WhenNotBetween(f1, f2)
                    Case 3 : cf.WhenEquals(f1)
                    Case 4 : cf.WhenNotEquals(f1)
                    Case 5 : cf.WhenGreaterThan(f1)
                    Case 6 : cf.WhenLessThan(f1)
                    Case 7 : cf.WhenEqualOrGreaterThan(f1)
                    Case 8 : cf.WhenEqualOrLessThan(f1)
                    Case Else : cf.WhenBetween(f1, f2)
                End Select
            End If
            Return New FormatConditionImpl(R.Sh, cf)
        End Function
        Public Sub Delete() Implements FormatConditions.Delete
            Dim mineNow = Mine()
            R.Sh.X.ConditionalFormats.Remove(Function(f) mineNow.Contains(f))
        End Sub
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return Mine().Select(Function(f) New FormatConditionImpl(R.Sh, f)).GetEnumerator()
        End Function
    End Class

    Public Class FormatConditionImpl
        Implements FormatCondition
        Private ReadOnly Sh As WorksheetImpl
        Private ReadOnly F As IXLConditionalFormat
        Friend Sub New(sh As WorksheetImpl, f As IXLConditionalFormat)
            Me.Sh = sh : Me.F = f
        End Sub
        Private Function Styles() As StyleRef
            Return New StyleRef(Function() F.Style, Function() {F.Style})
        End Function
        Public ReadOnly Property Interior As Interior Implements FormatCondition.Interior
            Get
                Return New InteriorImpl(Styles())
            End Get
        End Property
        Public ReadOnly Property Font As Font Implements FormatCondition.Font
            Get
                Return New FontImpl(Styles())
            End Get
        End Property
        Public Property StopIfTrue As Boolean Implements FormatCondition.StopIfTrue
            Get
                Return F.StopIfTrue
            End Get
            Set(v As Boolean)
                F.SetStopIfTrue(v)
            End Set
        End Property
        Public Sub Delete() Implements FormatCondition.Delete
            Sh.X.ConditionalFormats.Remove(Function(x) x Is F)
        End Sub
    End Class

    Public Class CommentImpl
        Implements Comment
        Private ReadOnly Sh As WorksheetImpl
        Private ReadOnly C As IXLCell
        Friend Sub New(sh As WorksheetImpl, c As IXLCell)
            Me.Sh = sh : Me.C = c
        End Sub
        ''' <summary>No argument: the comment's text. With Text: replaces it (or inserts at Start).</summary>
        Public Function Text(Optional Str As Object = Nothing, Optional Start As Object = Nothing, Optional Overwrite As Object = Nothing) As String Implements Comment.Text
            Dim cur = C.Comment.Text
            If Given(Str) Then
                Dim nw = CStr(Str)
                If Given(Start) Then
                    Dim i = Math.Min(cur.Length, Math.Max(0, CInt(Start) - 1))
                    nw = cur.Substring(0, i) & nw & If(Given(Overwrite) AndAlso CBool(Overwrite), cur.Substring(Math.Min(cur.Length, i + nw.Length)), cur.Substring(i))
                End If
                C.Comment.ClearText()
                C.Comment.AddText(nw)
                Return nw
            End If
            Return cur
        End Function
        Public Property Visible As Boolean Implements Comment.Visible
            Get
                Return C.Comment.Visible
            End Get
            Set(v As Boolean)
                C.Comment.Visible = v
            End Set
        End Property
        Public ReadOnly Property Parent As Object Implements Comment.Parent
            Get
                Return New RangeImpl(Sh, New Area(C.Address.RowNumber, C.Address.ColumnNumber, C.Address.RowNumber, C.Address.ColumnNumber))
            End Get
        End Property
        Public Sub Delete() Implements Comment.Delete
            C.Comment.Delete()
        End Sub
    End Class

    Public Class CommentsImpl
        Implements Comments
        Private ReadOnly Sh As WorksheetImpl
        Friend Sub New(sh As WorksheetImpl)
            Me.Sh = sh
        End Sub
        Private Function All() As List(Of CommentImpl)
            Return Sh.X.CellsUsed(XLCellsUsedOptions.Comments).Where(Function(c) c.HasComment).Select(Function(c) New CommentImpl(Sh, c)).ToList()
        End Function
        Public ReadOnly Property Count As Integer Implements Comments.Count
            Get
                Return All().Count
            End Get
        End Property
        Default Public ReadOnly Property Item(Index As Integer) As Comment Implements Comments.Item
            Get
                Return All()(Index - 1)
            End Get
        End Property
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return All().GetEnumerator()
        End Function
    End Class

    ''' <summary>A sheet's hyperlinks: Add puts a link (a file, URL or place in the workbook) on the anchor cell.</summary>
    Public Class HyperlinksImpl
        Implements Hyperlinks
        Private ReadOnly Sh As WorksheetImpl
        Private ReadOnly R As RangeImpl
        Friend Sub New(sh As WorksheetImpl, r As RangeImpl)
            Me.Sh = sh : Me.R = r
        End Sub
        Public ReadOnly Property Count As Integer Implements Hyperlinks.Count
            Get
                Return Sh.X.Hyperlinks.Count()
            End Get
        End Property
        Public Function Add(Anchor As Object, Address As String, Optional SubAddress As Object = Nothing, Optional ScreenTip As Object = Nothing, Optional TextToDisplay As Object = Nothing) As Object Implements Hyperlinks.Add
            Dim a = CType(Anchor, RangeImpl)
            Dim cell = a.Sh.X.Cell(a.A.R1, a.A.C1)
            Dim link = If(String.IsNullOrEmpty(Address), New XLHyperlink(CStr(SubAddress)), New XLHyperlink(New Uri(Address, UriKind.RelativeOrAbsolute)))
            If Given(ScreenTip) Then link.Tooltip = CStr(ScreenTip)
            cell.Hyperlink = link
            If Given(TextToDisplay) Then cell.Value = CStr(TextToDisplay) Else If cell.IsEmpty() Then cell.Value = If(String.IsNullOrEmpty(Address), CStr(SubAddress), Address)
            Return link
        End Function
        Public Sub Delete() Implements Hyperlinks.Delete
            For Each h In Sh.X.Hyperlinks.ToList() : Sh.X.Hyperlinks.Delete(h) : Next
        End Sub
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return Sh.X.Hyperlinks.ToList().GetEnumerator()
        End Function
    End Class

    ''' <summary>The workbook's defined names, held by ClosedXML.</summary>
    Public Class NamesImpl
        Implements Names
        Private ReadOnly Wb As WorkbookImpl
        Friend Sub New(wb As WorkbookImpl)
            Me.Wb = wb
        End Sub
        Public ReadOnly Property Count As Integer Implements Names.Count
            Get
                Return Wb.X.NamedRanges.Count()
            End Get
        End Property
        Public Function Add(Optional Name As Object = Nothing, Optional RefersTo As Object = Nothing, Optional Visible As Object = Nothing, Optional MacroType As Object = Nothing, Optional ShortcutKey As Object = Nothing, Optional Category As Object = Nothing, Optional NameLocal As Object = Nothing, Optional RefersToLocal As Object = Nothing, Optional CategoryLocal As Object = Nothing, Optional RefersToR1C1 As Object = Nothing, Optional RefersToR1C1Local As Object = Nothing) As Name Implements Names.Add
            Dim n = CStr(Name)
            If Wb.X.NamedRanges.Contains(n) Then Wb.X.NamedRanges.Delete(n)
            Dim target = If(TypeOf RefersTo Is RangeImpl, CType(RefersTo, RangeImpl).AddressOf_External(), CStr(RefersTo).TrimStart("="c))
            Wb.X.NamedRanges.Add(n, target)
            Return New NameImpl(Wb, n)
        End Function
        Public Function Item(Optional Index As Object = Nothing, Optional IndexLocal As Object = Nothing, Optional RefersTo As Object = Nothing) As Name Implements Names.Item
            If TypeOf Index Is String Then
                If Not Wb.X.NamedRanges.Contains(CStr(Index)) Then Throw New COMException("Application-defined or object-defined error", &H800A03EC)
                Return New NameImpl(Wb, CStr(Index))
            End If
            Return New NameImpl(Wb, Wb.X.NamedRanges.ElementAt(CInt(Index) - 1).Name)
        End Function
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return Wb.X.NamedRanges.Select(Function(n) New NameImpl(Wb, n.Name)).ToList().GetEnumerator()
        End Function
    End Class

    Public Class NameImpl
        Implements Name
        Private ReadOnly Wb As WorkbookImpl
        Private _name As String
        Friend Sub New(wb As WorkbookImpl, name As String)
            Me.Wb = wb : _name = name
        End Sub
        Public Property Name As String Implements Name.Name
            Get
                Return _name
            End Get
            Set(v As String)
                Dim r = Wb.X.NamedRange(_name).RefersTo
                Wb.X.NamedRanges.Delete(_name)
                Wb.X.NamedRanges.Add(v, r)
                _name = v
            End Set
        End Property
        Public ReadOnly Property RefersTo As Object Implements Name.RefersTo
            Get
                Return "=" & Wb.X.NamedRange(_name).RefersTo
            End Get
        End Property
        Public Sub Delete() Implements Name.Delete
            Wb.X.NamedRanges.Delete(_name)
        End Sub
    End Class

    ''' <summary>A sheet's pictures. AddPicture (reached by the code through reflection) embeds an image file.</summary>
    Public Class ShapesImpl
        Implements Shapes
        Private ReadOnly Sh As WorksheetImpl
        Friend Sub New(sh As WorksheetImpl)
            Me.Sh = sh
        End Sub
        Public ReadOnly Property Count As Integer Implements Shapes.Count
            Get
                ' The stub counts pictures only. Excel's Shapes counts every kind of shape on the
                ' sheet.
                Return Sh.X.Pictures.Count
            End Get
        End Property
        ''' <summary>Position and size in points.</summary>
        Public Function AddPicture(Filename As String, LinkToFile As Object, SaveWithDocument As Object, Left As Single, Top As Single, Width As Single, Height As Single) As Shape
            Dim px = Function(p As Single) CInt(Math.Round(p / 0.75))
            ' The stub ignores LinkToFile and SaveWithDocument and always embeds the image. Excel
            ' links to the file when LinkToFile is True.
            Dim pic = Sh.X.AddPicture(Filename).MoveTo(px(Left), px(Top)).WithSize(px(Width), px(Height))
            Return New Shape(pic)
        End Function
        Public Function GetEnumerator() As IEnumerator Implements IEnumerable.GetEnumerator
            Return Sh.X.Pictures.Select(Function(p) New Shape(p)).ToList().GetEnumerator()
        End Function
    End Class
    Public Class Shape
        Private ReadOnly P As Drawings.IXLPicture
        Friend Sub New(p As Drawings.IXLPicture)
            Me.P = p
        End Sub
        Public Property Name As String
            Get
                Return P.Name
            End Get
            Set(v As String)
                P.Name = v
            End Set
        End Property
        ''' <summary>XlPlacement: 1 move and size, 2 move, 3 free floating.</summary>
        Public Property Placement As Integer
            Get
                Return CInt(P.Placement) + 1
            End Get
            Set(v As Integer)
                P.Placement = CType(v - 1, Drawings.XLPicturePlacement)
            End Set
        End Property
        Public Sub Delete()
            P.Delete()
        End Sub
    End Class
End Namespace
