/*
 * Tests FunctionClass against a local netDumbster SMTP server on the configured SmtpPort and
 * against the configured database. The tests cover mail delivery and its result texts,
 * whole-number parsing in StringToInt, and the data calls on the EmailQueue table. Parallel runs
 * are turned off for the assembly because the tests share that port and that table.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using netDumbster.smtp;
using QuasaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TMSEmailServer.Tests
{
    public class FunctionClassTests
    {
        /// <summary>
        /// Listens on the same SmtpPort setting that SendMail is given; callers dispose it with
        /// using so the port is free for the next test.
        /// </summary>
        internal static SimpleSmtpServer StartSmtp()
        {
            return SimpleSmtpServer.Start(int.Parse(ConfigurationManager.AppSettings["SmtpPort"]));
        }

        [Fact]
        public void SendMail_DeliversHtmlMail()
        {
            using (SimpleSmtpServer smtp = StartSmtp())
            {
                // Uses empty user name and password and SSL off, since the test server takes plain
                // connections.
                string sResult = new FunctionClass().SendMail("to@example.com", "from@example.com", "Hello", "<b>Body</b>", "localhost", "", "", ConfigurationManager.AppSettings["SmtpPort"], false);

                Assert.Equal("E-Mail has been sent successfully.", sResult);
                Assert.Equal(1, smtp.ReceivedEmailCount);
                Assert.Equal("to@example.com", smtp.ReceivedEmail[0].ToAddresses[0].Address);
                Assert.Equal("Hello", smtp.ReceivedEmail[0].Subject);
                Assert.Contains("<b>Body</b>", smtp.ReceivedEmail[0].MessageParts[0].BodyData);
                // Sending must leave the process-wide ServicePointManager.SecurityProtocol at
                // SystemDefault.
                Assert.Equal(System.Net.SecurityProtocolType.SystemDefault, System.Net.ServicePointManager.SecurityProtocol);
            }
        }

        [Fact]
        public void SendMail_SslAgainstPlainServer_ReturnsError()
        {
            using (SimpleSmtpServer smtp = StartSmtp())
            {
                // With EnableSsl true, the plain server cannot go secure; SendMail returns this
                // error text instead of throwing, and nothing is delivered.
                string sResult = new FunctionClass().SendMail("to@example.com", "from@example.com", "Hello", "Body", "localhost", "", "", ConfigurationManager.AppSettings["SmtpPort"], true);

                Assert.Equal("Server does not support secure connections.", sResult);
                Assert.Equal(0, smtp.ReceivedEmailCount);
            }
        }

        [Fact]
        public void StringToInt_NumbersOnly()
        {
            FunctionClass objFunction = new FunctionClass();
            // Surrounding spaces are ignored, so " 42 " gives 42. Blank, mixed or decimal text
            // gives 0 rather than throwing.
            Assert.Equal(42, objFunction.StringToInt(" 42 "));
            Assert.Equal(0, objFunction.StringToInt("  "));
            Assert.Equal(0, objFunction.StringToInt("4a"));
            Assert.Equal(0, objFunction.StringToInt("1.5"));
        }

        [Fact]
        public void DataCalls_WriteAndReadRows()
        {
            FunctionClass objFunction = new FunctionClass();
            objFunction.ExecuteCommand("DELETE FROM EmailQueue");
            Assert.Equal(2, objFunction.ExecuteCommand("INSERT INTO EmailQueue (EmailId, EmailTo) VALUES (1, @To1), (2, @To2)",
                new SqlParameter("@To1", "to1@example.com"), new SqlParameter("@To2", "to2@example.com")));

            DataTable dtTemp = objFunction.GetData("SELECT EmailId, EmailTo FROM EmailQueue ORDER BY EmailId");
            Assert.Equal(2, dtTemp.Rows.Count);
            Assert.Equal("to2@example.com", dtTemp.Rows[1]["EmailTo"]);
            Assert.Equal(2, objFunction.ExecuteScalar("SELECT COUNT(*) FROM EmailQueue"));
            // MAX over no matching rows is NULL in SQL, which ExecuteScalar returns as 0.
            Assert.Equal(0, objFunction.ExecuteScalar("SELECT MAX(EmailId) FROM EmailQueue WHERE EmailId = 0"));
            Assert.Equal("to1@example.com", objFunction.ExecuteScalarString("SELECT EmailTo FROM EmailQueue WHERE EmailId = 1"));
        }

        [Fact]
        public void DataCalls_FailingStatement_ThrowsDatabaseError()
        {
            FunctionClass objFunction = new FunctionClass();
            Assert.StartsWith("Database Error: no such table", Assert.Throws<Exception>(() => objFunction.GetData("SELECT * FROM NoSuchTable")).Message);
            // Each data call turns a failing statement into a plain Exception whose message starts
            // with "Database Error: ".
            Assert.StartsWith("Database Error: ", Assert.Throws<Exception>(() => objFunction.ExecuteCommand("DELETE FROM NoSuchTable", new SqlParameter("@Id", 1))).Message);
            Assert.StartsWith("Database Error: ", Assert.Throws<Exception>(() => objFunction.ExecuteScalar("SELECT * FROM NoSuchTable")).Message);
            Assert.StartsWith("Database Error: ", Assert.Throws<Exception>(() => objFunction.ExecuteScalarString("SELECT * FROM NoSuchTable")).Message);
        }
    }
}
