/*
 * Polls the EmailQueue table in an endless loop, sends each row with IsSent = 0 through
 * FunctionClass.SendMail using SMTP settings from the app config, and writes the returned text
 * back onto the row. Main makes one FunctionClass, and every pass reuses it.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using QuasaTia;

namespace TMSEmailServer
{
    class Program
    {
        static void Main(string[] args)
        {
            FunctionClass objFunction = new FunctionClass();
            while (true)
            {
                try
                {
                    SendPendingMails(objFunction);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                // Waits 60000 ms after every pass, whether it finished or threw. An exception ends
                // the rest of that pass, and its rows wait for the next one.
                Thread.Sleep(60000);
            }
        }

        internal static void SendPendingMails(FunctionClass objFunction)
        {
            DataTable dtMails = objFunction.GetData("SELECT EmailId, EmailTo, EmailFrom, Subject, Content FROM EmailQueue WHERE IsSent = 0");
            foreach (DataRow drMail in dtMails.Rows)
            {
                string sResult = objFunction.SendMail(drMail["EmailTo"].ToString(), drMail["EmailFrom"].ToString(), drMail["Subject"].ToString(), drMail["Content"].ToString(),
                    ConfigurationManager.AppSettings["EmailServer"], ConfigurationManager.AppSettings["UserName"], ConfigurationManager.AppSettings["Password"],
                    ConfigurationManager.AppSettings["SmtpPort"], Convert.ToBoolean(ConfigurationManager.AppSettings["EnableSsl"]));
                // IsSent becomes true only when the result equals the exact success text, so a
                // failed row stays queued and is retried on the next pass.
                objFunction.ExecuteCommand("UPDATE EmailQueue SET IsSent = @IsSent, Status = @Status WHERE EmailId = @EmailId",
                    new SqlParameter("@IsSent", sResult == "E-Mail has been sent successfully."),
                    new SqlParameter("@Status", sResult),
                    new SqlParameter("@EmailId", drMail["EmailId"]));
                Console.WriteLine(drMail["EmailTo"] + ": " + sResult);
            }
        }
    }
}
