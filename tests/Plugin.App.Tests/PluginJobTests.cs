using System;
using System.Linq;
using System.Threading;
using Autofac;
using Plugin.App.Interfaces;
using Xunit;

namespace Plugin.App.Tests
{
    public class PluginJobTests
    {
        [Fact]
        public void CardPaymentKeepsReferenceAndLast4AndAddsTerminalTipAndFee()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");

            var order = harness.Order(1);
            var payment = Assert.Single(order.Payments);
            var data = Harness.PayData(payment);
            // The reference sent to the terminal must be the front's payment Id, and Last4 comes
            // from the proxy's card number.
            Assert.Equal(payment.Id.ToString(), data.ReferenceId);
            Assert.Equal("1111", data.Last4);
            // On 20.00 the proxy gives a tip of 20 × 18% = 3.60 and a fee of 20 × 3.5% = 0.70.
            // Both must come back as donations, tip first.
            Assert.Equal(["Credit Card Tips 3.60", "CC Processing Fee 0.70"], Harness.Donations(order));
        }

        [Fact]
        public void SecondCardPaymentOnOrderPrintsCustomerAndMerchantReceipts()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 30");
            harness.Front.Execute("pay 1 10");
            // One card payment alone prints no merchant copy; both copies are expected only after
            // the second payment on the same order.
            Assert.DoesNotContain("MERCHANT COPY", harness.Printed);

            harness.Front.Execute("pay 1 20");
            Assert.Contains("CUSTOMER COPY", harness.Printed);
            Assert.Contains("MERCHANT COPY", harness.Printed);
        }

        [Fact]
        public void ReturnRemovesPaymentAndDonationsAndProxyHoldsReturn()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");
            harness.Front.Execute("return 1");

            Assert.Empty(harness.Order(1).Payments);
            Assert.Empty(harness.Order(1).Donations);
            // The proxy appends every Sale and Return, so the last stored transaction is the
            // return. Its PaymentType is echoed from the request, so "Credit" is what the plug-in
            // sent.
            var last = harness.Transactions().Last();
            Assert.Equal(("Return", "0000", 20m, "Credit"),
                ((string) last["TransactionType"], (string) last["GeneralResponse"]["StatusCode"], (decimal) last["Amounts"]["Amount"], (string) last["PaymentType"]));
        }

        [Fact]
        public void TipTypeAddedByHandIsRefused()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 20");
            // The third argument names the payment type. Paying straight into the tip type must be
            // rejected with this message and leave no payment.
            harness.Front.Execute("pay 1 5 Credit Card Tips");

            Assert.Contains("This payment type cannot be added manually.", harness.Printed);
            Assert.Empty(harness.Order(1).Payments);
        }

        [Fact]
        public void ClosingOrderAddsPaymentBlockAfterChequeAndPrintsCustomerCopy()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");
            harness.Front.Execute("close 1");

            var printed = harness.Printed;
            var copy = printed.IndexOf("CUSTOMER COPY");
            var cheque = printed.IndexOf("CHEQUE #1");
            // The customer copy must come out before the cheque, and the cheque text also carries
            // a RefID line.
            Assert.True(copy >= 0 && copy < cheque, printed);
            // The text before the customer copy is expected to hold the current date in the short
            // culture format, followed by a space.
            Assert.Contains(DateTime.Now.ToString("d") + " ", printed.Substring(0, copy));
            Assert.Contains("CHECK #1", printed.Substring(copy, cheque - copy));
            Assert.Contains("RefID:", printed.Substring(copy, cheque - copy));
            Assert.Contains("RefID:", printed.Substring(cheque));
            Assert.NotNull(harness.Order(1).CloseTime);
        }

        [Fact]
        public void WithoutTipTypeZeroTipPaymentIsKeptShownOnChequeAndReturnRemovesFee()
        {
            // At 0% the proxy answers a zero tip, and the tip type is missing from the front. The
            // payment and its 0.70 fee must still stand, and a return must drop the fee.
            using var harness = new Harness(tipPercent: 0, missingType: "Credit Card Tips");
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");
            Assert.Equal(["CC Processing Fee 0.70"], Harness.Donations(harness.Order(1)));

            harness.Front.Execute("close 1");
            Assert.Contains("RefID:", harness.Printed.Substring(harness.Printed.IndexOf("CHEQUE #1")));

            harness.Front.Execute("return 1");
            Assert.Empty(harness.Order(1).Donations);
        }

        [Theory]
        [InlineData(18, true)]
        [InlineData(0, false)]
        public void PaymentBlockShowsTerminalTipElseBlankTipLines(int tipPercent, bool tipGiven)
        {
            using var harness = new Harness(tipPercent: tipPercent);
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");
            harness.Front.Execute("close 1");

            var block = harness.Printed.Substring(harness.Printed.IndexOf("CHEQUE #1"));
            // 18% on 20.00 gives 3.60, printed in the tip line. At 0% the block must instead show
            // the blank tip line and a Percent line.
            Assert.Equal(tipGiven, block.Contains("TIP AMOUNT                       USD $3.60"));
            Assert.Equal(!tipGiven, block.Contains("TIP AMT                         $_____,___"));
            Assert.Equal(!tipGiven, block.Contains("Percent"));
        }

        [Fact]
        public void SaleOnTerminalBecomesDeliveryOrderPreliminaryPaymentOnce()
        {
            using var harness = new Harness();
            harness.Front.Execute("delivery 25");
            // A sale made on the terminal side, as a courier would make it, with a ReferenceId the
            // front never issued. The plug-in must find it and attach it to delivery order 1.
            harness.Post("Sale", new { Tpn = "T1", Authkey = "K1", Amount = 25m, PaymentType = "Credit", ReferenceId = "courier-1", InvoiceNumber = "1" });

            Harness.WaitFor(() => harness.Order(1).Payments.Any());
            // WaitFor returns once the payment shows up. The extra seven seconds give a repeated
            // pickup of the same sale time to add a second payment, which Assert.Single would then
            // catch.
            Thread.Sleep(7000);
            var payment = Assert.Single(harness.Order(1).Payments);
            Assert.Equal(("courier-1", 25m), (Harness.PayData(payment).ReferenceId, payment.Sum));
            // 25 × 18% = 4.50, and 25 × 3.5% = 0.875, which rounds away from zero to 0.88.
            Assert.Equal(["Credit Card Tips 4.50", "CC Processing Fee 0.88"], Harness.Donations(harness.Order(1)));
        }

        [Fact]
        public void SettleButtonClosesProxyBatch()
        {
            using var harness = new Harness();
            harness.Front.Execute("press 3");

            var sale = harness.Post("Sale", new { Tpn = "T1", Authkey = "K1", Amount = 5m, ReferenceId = "after-settle" });
            // The stub starts each terminal at batch 1 and raises it only on Settle. Batch 2 here
            // therefore shows that the button press reached the proxy's Settle route.
            Assert.Equal("2", (string) sale["BatchNumber"]);
        }

        [Fact]
        public void AdjustTipSendsNewTipAndReplacesTipDonationAndZeroRemovesIt()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");
            var terminal = harness.Front.Plugin.Container.Resolve<IDejavooTerminalService>();
            var payment = harness.Order(1).Payments.Single();

            terminal.AdjustTipToPayment(harness.Order(1), payment, 5m, harness.Front);
            // The stub's TipAdjust overwrites TipAmount on the stored sale rather than adding a
            // transaction, so there is still exactly one.
            Assert.Equal(5m, (decimal) harness.Transactions().Single()["Amounts"]["TipAmount"]);
            // The tip donation is removed and added again, so it now comes after the fee.
            Assert.Equal(["CC Processing Fee 0.70", "Credit Card Tips 5.00"], Harness.Donations(harness.Order(1)));

            terminal.AdjustTipToPayment(harness.Order(1), payment, 0m, harness.Front);
            // A zero tip leaves no tip donation, only the fee.
            Assert.Equal(["CC Processing Fee 0.70"], Harness.Donations(harness.Order(1)));
        }

        [Fact]
        public void PaymentWithoutMainTerminalIsRefused()
        {
            using var harness = new Harness(isMain: false);
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");

            // The only configured terminal is not main. The payment must fail with this message
            // and leave nothing on the order.
            Assert.Contains("Payment failed: [SUM:20] Payment: The payment terminal is not configured.", harness.Printed);
            Assert.Empty(harness.Order(1).Payments);
        }

        [Fact]
        public void WrongAuthkeyRefusalReachesMessage()
        {
            using var harness = new Harness(authkey: "wrong");
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");

            // The proxy knows T1 only with key K1 and refuses with DetailedMessage "Wrong
            // Authkey". That text must reach the message after a line break, with a period added.
            Assert.Contains("Failed to make a payment through the payment terminal.\nWrong Authkey.", harness.Printed);
            Assert.Empty(harness.Order(1).Payments);
        }

        [Fact]
        public void ReturnWithProxyUnreachableKeepsPayment()
        {
            using var harness = new Harness();
            harness.Front.Execute("order 20");
            harness.Front.Execute("pay 1 20");
            // Disposing the proxy closes its listener, so the return request gets no answer. The
            // payment must stay because no return was confirmed.
            harness.Proxy.Dispose();
            harness.Front.Execute("return 1");

            Assert.Contains("Failed to receive a response from the payment terminal.", harness.Printed);
            Assert.Single(harness.Order(1).Payments);
        }
    }
}
