namespace ExcelMergePlugin
{
    /// <summary>Order of LoanCalculator.CalcAll, which the detail combo box follows.</summary>
    public enum LoanCalcMethod { EqualPrincipal, EqualPrincipalInterest, EqualInstallmentFlat, InterestOnlyLumpSum, OneTimeRepayment }
}
