/*
 * Builds loan repayment schedules for five repayment methods from a principal, a rate and a term.
 * CalcAll turns the rate into a monthly decimal rate and the term into a month count, then calls
 * each method's calculator and returns their results in a fixed order. Each calculator walks the
 * periods, rounds each interest amount to two places with Round, adds a LoanScheduleItem per
 * period (a single item for one-time repayment) and sums the totals into a LoanCalcResult. Every
 * calculator needs months of at least 1, because each one divides by months or reads the last
 * schedule item.
 */
using System;
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    /// <summary>还款计划表中的一期</summary>
    public class LoanScheduleItem
    {
        /// <summary>
        /// Periods are numbered from 1, except the single one-time repayment item, which carries
        /// the total month count.
        /// </summary>
        public int Period { get; set; }         // 期数（第几期）
        public decimal Payment { get; set; }    // 本期还款
        public decimal Principal { get; set; }  // 本金
        public decimal Interest { get; set; }   // 利息
        /// <summary>
        /// Principal still owed after this period's payment. It is zero after the final period in
        /// every method.
        /// </summary>
        public decimal RemainingPrincipal { get; set; }  // 剩余本金
    }

    /// <summary>一种方式的计算结果</summary>
    public class LoanCalcResult
    {
        public LoanCalcMethod Method { get; set; }
        public string MethodName { get; set; }
        public decimal Principal { get; set; }          // 本金
        public decimal TotalPayment { get; set; }       // 计划还款金额
        public decimal TotalInterest { get; set; }      // 预计利息收入
        public decimal FirstMonthPayment { get; set; }  // 首月还款
        public decimal LastMonthPayment { get; set; }   // 末月还款
        public decimal AverageMonthlyPayment { get; set; } // 平均月还
        public int Periods { get; set; }                // 总期数
        /// <summary>
        /// Starts as an empty list, and each calculator replaces it with its own schedule.
        /// </summary>
        public List<LoanScheduleItem> Schedule { get; set; } = new List<LoanScheduleItem>();
    }

    /// <summary>贷款还款试算计算器（五种方式）</summary>
    public static class LoanCalculator
    {
        /// <summary>
        /// Every rounded amount in this class uses this number of decimal places.
        /// </summary>
        const int DECIMALS = 2;  // ROUND(x, 2)

        /// <summary>
        /// AwayFromZero matches spreadsheet ROUND: 2.345 becomes 2.35, while the default banker's
        /// rounding would give 2.34.
        /// </summary>
        static decimal Round(decimal v) => Math.Round(v, DECIMALS, MidpointRounding.AwayFromZero);

        /// <summary>将年利率% 转换为月利率（小数）。来源 a97：月利率=年利率% /12/100</summary>
        public static decimal AnnualToMonthly(decimal annualRatePercent) =>
            annualRatePercent / 100m / 12m;

        /// <summary>将期限转换为总月数</summary>
        public static int ToMonths(int term, TermUnit unit) =>
            unit == TermUnit.Year ? term * 12 : term;

        #region 等额本金

        /// <summary>
        /// Equal-principal method: each period repays the same rounded principal plus interest on
        /// the balance still owed, so payments fall over time. Example with 1000 at 0.01 over 3
        /// months: 333.33 principal per period, and payments of 343.33, 340.00 and then 333.34 +
        /// 3.33 = 336.67, for a total of 1020.00.
        /// </summary>
        public static LoanCalcResult CalcEqualPrincipal(decimal principal, decimal monthlyRate, int months)
        {
            var schedule = new List<LoanScheduleItem>(months);
            // a97: 本期应还本金 = ROUND(月应还本金, 2)，月应还本金 = 合同欠款额 / 还款次数
            decimal principalPart = Round(principal / months);

            decimal remain = principal;
            decimal totalInterest = 0;
            decimal totalPayment = 0;
            // Filled from the first loop pass, because the first payment is the largest one here.
            decimal firstPayment = 0;

            for (int i = 1; i <= months; i++)
            {
                // 本期剩余欠款本金 = 上一期剩余欠款本金（原为 OFFSET(D32,-1,0) 公式）
                // 本期应还利息 = ROUND(本期剩余欠款本金 * 月利率, 2)
                decimal interest = Round(remain * monthlyRate);

                decimal principalThisPeriod;
                decimal paymentThisPeriod;

                // The last period repays whatever balance is left, which absorbs the rounding
                // remainder of principalPart so the balance ends at exactly zero. In the example
                // that amount is 333.34 rather than 333.33.
                if (i == months)
                {
                    // 最后一期：本息和=剩余欠款本金+利息
                    principalThisPeriod = remain;
                    paymentThisPeriod = principalThisPeriod + interest;
                    remain = 0;
                }
                else
                {
                    // 本期应还本息和 = 本金 + 利息
                    paymentThisPeriod = principalPart + interest;
                    principalThisPeriod = principalPart;
                    remain -= principalPart;
                }

                // The totals add up amounts that are already rounded per period, so the final
                // Round only keeps them at two places.
                totalInterest += interest;
                totalPayment += paymentThisPeriod;
                if (i == 1) firstPayment = paymentThisPeriod;

                schedule.Add(new LoanScheduleItem
                {
                    Period = i,
                    Payment = paymentThisPeriod,
                    Principal = principalThisPeriod,
                    Interest = interest,
                    RemainingPrincipal = remain
                });
            }

            // The average divides the summed payments by months and rounds the result. In the
            // example, 1020.00 / 3 = 340.00.
            return new LoanCalcResult
            {
                Method = LoanCalcMethod.EqualPrincipal,
                MethodName = "等额本金",
                Principal = Round(principal),
                TotalPayment = Round(totalPayment),
                TotalInterest = Round(totalInterest),
                FirstMonthPayment = firstPayment,
                LastMonthPayment = schedule[schedule.Count - 1].Payment,
                AverageMonthlyPayment = Round(totalPayment / months),
                Periods = months,
                Schedule = schedule
            };
        }

        #endregion

        #region 等额本息

        /// <summary>
        /// Equal-installment method: a fixed annuity payment where the interest share falls and the
        /// principal share grows over time. Example with 1000 at 0.01 over 3 months: the payment is
        /// 340.02, with principal of 330.02, then 333.32, then 336.66 plus 3.37 interest.
        /// </summary>
        public static LoanCalcResult CalcEqualPrincipalInterest(decimal principal, decimal monthlyRate, int months)
        {
            var schedule = new List<LoanScheduleItem>(months);

            // 月供：a97 公式=IF(F14=0,F11/F10,PMT(F14,F10,-F11))
            // 当月利率=0 时为 本金/月数，否则按月复利公式
            decimal monthlyPayment;
            // With a zero rate, the annuity formula below would divide by factor - 1 = 0. The
            // payment is simply the principal spread evenly instead.
            if (monthlyRate == 0m)
            {
                monthlyPayment = Round(principal / months);
            }
            else
            {
                decimal factor = 1m;
                // Computes (1 + rate)^months by repeated multiplication in decimal, which keeps
                // the calculation out of double. For 0.01 over 3 months the factor is 1.030301.
                for (int i = 0; i < months; i++) factor *= (1m + monthlyRate);
                // Annuity formula P * r * (1+r)^n / ((1+r)^n - 1). For the example this is
                // 10.30301 / 0.030301 = 340.0221..., which rounds to 340.02.
                monthlyPayment = Round(principal * monthlyRate * factor / (factor - 1m));
            }

            decimal remain = principal;
            decimal totalInterest = 0;
            decimal totalPayment = 0;

            for (int i = 1; i <= months; i++)
            {
                // 本期剩余欠款本金 = OFFSET(D37,-1,0)  — 上一期剩余（首期=本金）
                decimal interest = Round(remain * monthlyRate);

                decimal principalThisPeriod;
                decimal paymentThisPeriod;

                // The final payment is the remaining balance plus its interest, not the fixed
                // payment. It absorbs the rounding drift so the balance ends at zero: in the
                // example 336.66 + 3.37 = 340.03.
                if (i == months)
                {
                    principalThisPeriod = remain;
                    paymentThisPeriod = principalThisPeriod + interest;
                    remain = 0;
                }
                else
                {
                    // 本期应还本金 = 月还 - 利息
                    paymentThisPeriod = monthlyPayment;
                    principalThisPeriod = paymentThisPeriod - interest;
                    // If the rounded interest exceeds the fixed payment, the principal share is
                    // held at zero instead of going negative and growing the balance. The balance
                    // below is likewise never allowed under zero.
                    if (principalThisPeriod < 0) principalThisPeriod = 0;
                    remain = remain - principalThisPeriod;
                    if (remain < 0) remain = 0;
                }

                totalInterest += interest;
                totalPayment += paymentThisPeriod;

                schedule.Add(new LoanScheduleItem
                {
                    Period = i,
                    Payment = paymentThisPeriod,
                    Principal = principalThisPeriod,
                    Interest = interest,
                    RemainingPrincipal = remain
                });
            }

            // Here the first payment is read from the schedule, because the calculation loop does
            // not track it separately.
            return new LoanCalcResult
            {
                Method = LoanCalcMethod.EqualPrincipalInterest,
                MethodName = "等额本息",
                Principal = Round(principal),
                TotalPayment = Round(totalPayment),
                TotalInterest = Round(totalInterest),
                FirstMonthPayment = schedule[0].Payment,
                LastMonthPayment = schedule[schedule.Count - 1].Payment,
                AverageMonthlyPayment = Round(totalPayment / months),
                Periods = months,
                Schedule = schedule
            };
        }

        #endregion

        #region 一次性还本付息

        /// <summary>a97: 一次性还本付息例题
        /// 合同借款总额本金 C，计划应还款项 D（合计），预计利息收入 D-C</summary>
        public static LoanCalcResult CalcOneTimeRepayment(decimal principal, decimal monthlyRate, int months)
        {
            // Simple interest over the whole term, with no compounding. For example, 1000 at 0.01
            // for 12 months gives 120.00 interest and 1120.00 repaid in one payment.
            decimal interest = Round(principal * monthlyRate * months);
            decimal totalPayment = principal + interest;

            var schedule = new List<LoanScheduleItem>(1)
            {
                new LoanScheduleItem
                {
                    // The only item is numbered with the month count, which places the single
                    // payment at the end of the term.
                    Period = months,
                    Payment = totalPayment,
                    Principal = principal,
                    Interest = interest,
                    RemainingPrincipal = 0
                }
            };

            // TotalPayment is not rounded again here. It is the principal as given plus the
            // already rounded interest.
            return new LoanCalcResult
            {
                Method = LoanCalcMethod.OneTimeRepayment,
                MethodName = "一次性还本付息",
                Principal = Round(principal),
                TotalPayment = totalPayment,
                TotalInterest = interest,
                FirstMonthPayment = 0,
                LastMonthPayment = totalPayment,
                AverageMonthlyPayment = Round(totalPayment / months),
                Periods = months,
                Schedule = schedule
            };
        }

        #endregion

        #region 逐笔还息一次还本

        /// <summary>a97: 逐笔还息一次还本
        /// 每期还利息 = ROUND(本金 * 月利率, 2)；最后一期额外还本金</summary>
        public static LoanCalcResult CalcInterestOnlyLumpSum(decimal principal, decimal monthlyRate, int months)
        {
            // 每月固定利息 = ROUND(本金 * 月利率, 2)
            decimal interest = Round(principal * monthlyRate);
            // Interest is the same every period because the balance stays at the full principal
            // until the end. For example, 1000 at 0.01 over 3 months gives payments of 10.00,
            // 10.00 and 1010.00.
            var schedule = new List<LoanScheduleItem>(months);
            decimal totalInterest = 0;
            decimal totalPayment = 0;

            for (int i = 1; i <= months; i++)
            {
                decimal interestThisPeriod = interest;
                // Principal is repaid only in the final period, so every earlier period pays
                // interest alone.
                decimal principalPart = i == months ? principal : 0m;
                decimal paymentThisPeriod = principalPart + interestThisPeriod;
                totalInterest += interestThisPeriod;
                totalPayment += paymentThisPeriod;

                // RemainingPrincipal stays at the full principal until the final period, when it
                // drops to zero.
                schedule.Add(new LoanScheduleItem
                {
                    Period = i,
                    Payment = paymentThisPeriod,
                    Principal = principalPart,
                    Interest = interestThisPeriod,
                    RemainingPrincipal = i == months ? 0m : principal
                });
            }

            return new LoanCalcResult
            {
                Method = LoanCalcMethod.InterestOnlyLumpSum,
                MethodName = "逐笔还息一次还本",
                Principal = Round(principal),
                TotalPayment = Round(totalPayment),
                TotalInterest = Round(totalInterest),
                FirstMonthPayment = interest,
                LastMonthPayment = schedule[schedule.Count - 1].Payment,
                AverageMonthlyPayment = Round(totalPayment / months),
                Periods = months,
                Schedule = schedule
            };
        }

        #endregion

        #region 等本等息

        /// <summary>a97: 等本等息法
        /// 每月利息固定 = ROUND(本金 * 月利率, 2)，每月本金 = ROUND(本金 / 期数, 2)
        /// 最后一期补齐尾差</summary>
        public static LoanCalcResult CalcEqualInstallmentFlat(decimal principal, decimal monthlyRate, int months)
        {
            var schedule = new List<LoanScheduleItem>(months);
            // Principal is split evenly and rounded, just as in the equal-principal method.
            decimal monthlyPrincipal = Round(principal / months);
            // Interest is charged on the original principal every period, not on the falling
            // balance. For example, 1000 at 0.01 over 3 months gives payments of 343.33, 343.33
            // and 343.34.
            decimal monthlyInterest = Round(principal * monthlyRate);  // 每月利息固定

            decimal remain = principal;
            decimal totalInterest = 0;
            decimal totalPayment = 0;

            for (int i = 1; i <= months; i++)
            {
                decimal principalThisPeriod;
                // The last period takes whatever balance is left, so the rounding remainder
                // (333.34 in the example) lands there.
                if (i == months)
                {
                    // 最后一期本金补齐尾差
                    principalThisPeriod = remain;
                    remain = 0;
                }
                else
                {
                    principalThisPeriod = monthlyPrincipal;
                    remain -= monthlyPrincipal;
                }

                decimal interestThisPeriod = monthlyInterest;
                decimal paymentThisPeriod = principalThisPeriod + interestThisPeriod;

                totalInterest += interestThisPeriod;
                totalPayment += paymentThisPeriod;

                schedule.Add(new LoanScheduleItem
                {
                    Period = i,
                    Payment = paymentThisPeriod,
                    Principal = principalThisPeriod,
                    Interest = interestThisPeriod,
                    RemainingPrincipal = remain
                });
            }

            return new LoanCalcResult
            {
                Method = LoanCalcMethod.EqualInstallmentFlat,
                MethodName = "等本等息",
                Principal = Round(principal),
                TotalPayment = Round(totalPayment),
                TotalInterest = Round(totalInterest),
                FirstMonthPayment = schedule[0].Payment,
                LastMonthPayment = schedule[schedule.Count - 1].Payment,
                AverageMonthlyPayment = Round(totalPayment / months),
                Periods = months,
                Schedule = schedule
            };
        }

        #endregion

        #region 总计算

        /// <summary>计算全部五种方式</summary>
        public static List<LoanCalcResult> CalcAll(decimal principal, decimal rate,
            RateUnit rateUnit, int term, TermUnit termUnit)
        {
            // An annual percent is converted with AnnualToMonthly, so 6 becomes 0.005. Any other
            // RateUnit value is only divided by 100, which means the rate is taken as already
            // monthly.
            decimal monthlyRate = rateUnit == RateUnit.AnnualPercent
                ? AnnualToMonthly(rate)
                : (rate / 100m);
            // Years are multiplied by 12, and any other unit is used as a month count.
            int months = ToMonths(term, termUnit);

            // The list order is fixed as written and differs from the order in which the methods
            // are defined above.
            return new List<LoanCalcResult>
            {
                CalcEqualPrincipal(principal, monthlyRate, months),
                CalcEqualPrincipalInterest(principal, monthlyRate, months),
                CalcEqualInstallmentFlat(principal, monthlyRate, months),
                CalcInterestOnlyLumpSum(principal, monthlyRate, months),
                CalcOneTimeRepayment(principal, monthlyRate, months),
            };
        }

        #endregion
    }
}
