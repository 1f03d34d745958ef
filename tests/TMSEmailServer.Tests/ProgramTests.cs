/*
 * Runs one SendPendingMails pass over a queue with one valid and one invalid recipient, then
 * checks the delivered mail and the rows written back.
 */
using System.Data;
using System.Data.SqlClient;
using netDumbster.smtp;
using QuasaTia;
using Xunit;

namespace TMSEmailServer.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SendPendingMails_SendsGoodRow_KeepsFailedRow()
        {
            FunctionClass objFunction = new FunctionClass();
            objFunction.ExecuteCommand("DELETE FROM EmailQueue");
            // Row 2's recipient is not a valid e-mail address, so SendMail returns an error text
            // for it instead of throwing.
            objFunction.ExecuteCommand("INSERT INTO EmailQueue (EmailId, EmailTo, EmailFrom, Subject, Content) VALUES (1, @Good, @From, 'Hi', 'Body'), (2, @Bad, @From, 'Hi', 'Body')",
                new SqlParameter("@Good", "good@example.com"), new SqlParameter("@Bad", "not an address"), new SqlParameter("@From", "tms@example.com"));

            using (SimpleSmtpServer smtp = FunctionClassTests.StartSmtp())
            {
                Program.SendPendingMails(objFunction);

                Assert.Equal(1, smtp.ReceivedEmailCount);
                Assert.Equal("good@example.com", smtp.ReceivedEmail[0].ToAddresses[0].Address);
            }
            DataTable dtTemp = objFunction.GetData("SELECT IsSent, Status FROM EmailQueue ORDER BY EmailId");
            // IsSent reads back as a long: 1 for the delivered row and 0 for the failed one, whose
            // Status holds the error text, so that row stays queued.
            Assert.Equal(1L, dtTemp.Rows[0]["IsSent"]);
            Assert.Equal("E-Mail has been sent successfully.", dtTemp.Rows[0]["Status"]);
            Assert.Equal(0L, dtTemp.Rows[1]["IsSent"]);
            Assert.Equal("The specified string is not in the form required for an e-mail address.", dtTemp.Rows[1]["Status"]);
        }
    }
}
