/*
 * Pays receipts of 1000 through PaymentForm and checks the remaining amount and status kept in the
 * database. Pay fills the expiry and CVV fields every time, so the cases differ only in method
 * index (0 card, 1 cash), amount and card number. Pay returns the form so that its status label
 * can be read.
 */
using System.Windows.Forms;
using Xunit;

namespace ZhkhApp.Tests
{
    public class PaymentTests
    {
        static PaymentForm Pay(int receipt, int method, string amount, string card = "")
        {
            // 1000 is passed as the debt, matching the sum NewReceipt gives each receipt, so the
            // amount checks compare against it.
            var form = new PaymentForm(receipt, 1000m, MainForm.CurrentUserId);
            form.Show();
            TestData.Field<ComboBox>(form, "cbMethod").SelectedIndex = method;
            TestData.Field<TextBox>(form, "txtAmount").Text = amount;
            TestData.Field<TextBox>(form, "txtCardNumber").Text = card;
            TestData.Field<TextBox>(form, "txtCardExpiry").Text = "12/29";
            TestData.Field<TextBox>(form, "txtCardCvv").Text = "123";
            TestData.Click(form, "btnPay");
            return form;
        }

        static int NewReceipt() =>
            TestData.Receipt(TestData.Apartment("3"), TestData.Person(TestData.Unique("Плательщик")), 6, 2025, 1000m);

        static string State(int receipt) => (string)TestData.Scalar(
            "SELECT remaining_amount || ' ' || status FROM receipts WHERE receipt_id = @p0", receipt);

        [Fact]
        public void CardThenCashPaymentsSettleTheReceipt()
        {
            int receipt = NewReceipt();
            Assert.Equal(DialogResult.OK, Pay(receipt, 0, "300", "4276123412341234").DialogResult);
            // 300 paid by card leaves 1000 - 300 = 700 and a partly paid status.
            Assert.Equal("700.00 Частично оплачена", State(receipt));

            Assert.Equal(DialogResult.OK, Pay(receipt, 1, "700").DialogResult);
            Assert.Equal("0.00 Оплачена", State(receipt));

            // Deleting the 700 payment by SQL is expected to put 700 back on the receipt, so
            // removed payments are counted as well.
            TestData.Scalar("DELETE FROM payments WHERE receipt_id = @p0 AND amount = 700", receipt);
            Assert.Equal("700.00 Частично оплачена", State(receipt));
        }

        [Fact]
        public void CardNumberSpacingLetsDigitsBeDeletedAndKeepsTheCaret()
        {
            var form = new PaymentForm(NewReceipt(), 1000m, MainForm.CurrentUserId);
            form.Show();
            var card = TestData.Field<TextBox>(form, "txtCardNumber");
            card.Text = "1234";
            Assert.Equal("1234", card.Text);
            card.Text = "1234 5678";
            card.Select(2, 0);
            card.SelectedText = "9";
            // Inserting 9 at position 2 of 1234 5678 gives the digits 129345678, regrouped in
            // fours as 1293 4567 8; the caret stays just after the 9, at 3, not at the end.
            Assert.Equal("1293 4567 8", card.Text);
            Assert.Equal(3, card.SelectionStart);
            form.Dispose();
        }

        [Theory]
        [InlineData(1, "1000.01", "", "Сумма оплаты не может превышать остаток задолженности!")]
        [InlineData(0, "100", "427612341234123", "Введите корректный номер карты (16 цифр)!")]
        public void RefusedPaymentWritesNothing(int method, string amount, string card, string message)
        {
            int receipt = NewReceipt();
            var form = Pay(receipt, method, amount, card);
            Assert.Equal(message, TestData.Field<Label>(form, "lblStatus").Text);
            Assert.Equal(0L, TestData.Scalar("SELECT COUNT(*) FROM payments WHERE receipt_id = @p0", receipt));
            Assert.Equal("1000.00 Не оплачена", State(receipt));
            form.Dispose();
        }
    }
}
