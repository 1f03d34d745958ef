/*
 * Runs SQL Server queries and commands and sends SMTP mail for the rest of the program. One
 * connection, built from the "SQlConnectionString" config entry, is kept in a field and shared by
 * every data method. Each data method opens that connection itself, runs its statement and closes
 * it again in a finally block, so callers never manage the connection. Failures are rethrown as
 * plain Exceptions whose message starts with "Database Error:" or "Application Error:". The
 * non-query and scalar methods retry deadlocked statements, while SendMail reports failure through
 * its returned string instead of throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Net.Mail;
using System.Threading;

namespace QuasaTia
{
    class FunctionClass
    {
        /// <summary>
        /// Created on the first OpenConnection call and kept for the object's lifetime, while the
        /// command and adapter fields are replaced on every call.
        /// </summary>
        SqlConnection SQLCon;
        SqlCommand SQLCmd;
        SqlDataAdapter SQLDa;

        DataTable dtMain, dtTemp;

        public FunctionClass()
        {
            dtMain = new DataTable();
            dtTemp = new DataTable();
        }

        public void OpenConnection()
        {
            try
            {
                // The config lookup happens only once, so a changed connection string is not
                // picked up by an existing instance.
                if (SQLCon == null)
                    SQLCon = new SqlConnection(ConfigurationManager.ConnectionStrings["SQlConnectionString"].ConnectionString);

                // Returning early on an open connection lets callers invoke this repeatedly
                // without Open throwing.
                if (SQLCon.State == ConnectionState.Open) return;
                SQLCon.Open();
            }
            catch (SqlException sqlEx)
            {
                throw new Exception("Database Error: " + sqlEx.Message, sqlEx);
            }
            catch (Exception ex)
            {
                throw (new Exception("Application Error: " + ex.Message, ex));
            }
        }

        public void CloseConnection()
        {
            try
            {
                // Tolerates being called before any connection exists, which the finally blocks
                // rely on when OpenConnection itself failed.
                if (SQLCon == null) return;
                if (SQLCon.State == ConnectionState.Closed) return;
                SQLCon.Close();
            }
            catch (SqlException sqlEx)
            {
                throw new Exception("Database Error: " + sqlEx.Message, sqlEx);
            }
            catch (Exception ex)
            {
                throw (new Exception("Application Error: " + ex.Message, ex));
            }
        }

        public DataTable GetData(string sSQLCommand)
        {
            try
            {
                // A new table per call keeps rows from a previous query out of the returned
                // result.
                dtTemp = new DataTable();
                // A failure in OpenConnection arrives here as a plain Exception, so it is wrapped
                // again, e.g. "Application Error: Database Error: Login failed…".
                OpenConnection();
                SQLDa = new SqlDataAdapter(sSQLCommand, SQLCon);
                SQLDa.Fill(dtTemp);
            }
            catch (SqlException sqlEx)
            {
                throw new Exception("Database Error: " + sqlEx.Message, sqlEx);
            }
            catch (Exception ex)
            {
                throw (new Exception("Application Error: " + ex.Message, ex));
            }
            finally
            {
                if (SQLDa != null) SQLDa.Dispose();
                CloseConnection();
            }
            return dtTemp;
        }

        public int ExecuteCommand(string sSQlCommand, params SqlParameter[] sqlParams)
        {
            bool success = false;
            int iResult = -1;
            Random random = new Random();
            // Loops until the statement succeeds; only a deadlock leaves the loop running, and any
            // other error exits through the throw.
            while (!success)
            {
                try
                {
                    OpenConnection();
                    SQLCmd = new SqlCommand(sSQlCommand, SQLCon);
                    // The same SqlParameter objects are added again on every retry.
                    SQLCmd.Parameters.AddRange(sqlParams);
                    iResult = SQLCmd.ExecuteNonQuery();
                    success = true;
                }
                catch (SqlException sqlEx)
                {
                    // Error 1205 is SQL Server's deadlock-victim error; the wait is 2000 to 4999
                    // ms because Random.Next excludes its upper bound.
                    if (sqlEx.Number == 1205)
                        Thread.Sleep(random.Next(2000, 5000));
                    else
                        throw new Exception("Database Error: " + sqlEx.Message, sqlEx);
                }
                catch (Exception ex)
                {
                    throw (new Exception("Application Error: " + ex.Message, ex));
                }
                finally
                {
                    if (SQLCmd != null)
                    {
                        // Clearing detaches the parameters, because a SqlParameter already held by
                        // another command's collection cannot be added to the next retry's
                        // command.
                        SQLCmd.Parameters.Clear();
                        SQLCmd.Dispose();
                    }
                    CloseConnection();
                }

            }
            return iResult;
        }

        public int ExecuteScalar(string sSQlCommand)
        {

            bool success = false;
            Int32 iResult = -1;
            Random random = new Random();
            while (!success)
            {
                try
                {
                    OpenConnection();
                    SQLCmd = new SqlCommand(sSQlCommand, SQLCon);
                    object oResult = SQLCmd.ExecuteScalar();
                    // A NULL column value gives 0, and so does an empty result set, since
                    // Convert.ToInt32 of a null reference returns 0; a value of "42" becomes 42.
                    iResult = oResult == DBNull.Value ? 0 : Convert.ToInt32(oResult);
                    success = true;
                }
                catch (SqlException sqlEx)
                {
                    if (sqlEx.Number == 1205)
                        Thread.Sleep(random.Next(2000, 5000));
                    else
                        throw new Exception("Database Error: " + sqlEx.Message, sqlEx);
                }
                catch (Exception ex)
                {
                    throw (new Exception("Application Error: " + ex.Message, ex));
                }
                finally
                {
                    if (SQLCmd != null) SQLCmd.Dispose();
                    CloseConnection();
                }

            }
            return iResult;
        }



        public string ExecuteScalarString(string sSQlCommand)
        {

            bool success = false;
            String sResult = null;
            Random random = new Random();
            while (!success)
            {
                try
                {
                    OpenConnection();
                    SQLCmd = new SqlCommand(sSQlCommand, SQLCon);
                    // Convert.ToString turns both DBNull and a missing row into an empty string,
                    // so a successful call does not return null.
                    sResult = Convert.ToString(SQLCmd.ExecuteScalar());
                    success = true;
                }
                catch (SqlException sqlEx)
                {
                    if (sqlEx.Number == 1205)
                        Thread.Sleep(random.Next(2000, 5000));
                    else
                        throw new Exception("Database Error: " + sqlEx.Message, sqlEx);
                }
                catch (Exception ex)
                {
                    throw (new Exception("Application Error: " + ex.Message, ex));
                }
                finally
                {
                    if (SQLCmd != null) SQLCmd.Dispose();
                    CloseConnection();
                }

            }
            return sResult;
        }

        public int StringToInt(string sValue)
        {
            // Trimming first means whitespace-only input counts as empty and returns 0.
            sValue = sValue.Trim();

            if (string.IsNullOrEmpty(sValue)) return 0;

            foreach (char caVal in sValue)
            {
                // Only digits, '.' and '-' pass, so "12a" returns 0 here, while "12.5" passes and
                // then fails int.TryParse below, also giving 0.
                if ((caVal < '0' || caVal > '9') && caVal != '.' && caVal != '-')
                    return 0;

            }

            int iResult;
            // When parsing fails, the out value is 0, which is what gets returned; "-7" returns
            // -7.
            int.TryParse(sValue, out iResult);
            return iResult;
        }


        public string SendMail(string emailTo, string emailFrom, string subject, string content, string emailServer, string userName, string password, string smtpPort, bool enableSsl)
        {
            try
            {
                if (!string.IsNullOrEmpty(emailServer))
                {
                    // SystemDefault lets the operating system choose the TLS version for the SMTP
                    // connection.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
                    using MailMessage msg = new MailMessage();

                    msg.To.Add(emailTo);
                    msg.From = new MailAddress(emailFrom);
                    msg.Subject = subject;
                    msg.Body = content;
                    // The body is sent as HTML, so content is not escaped.
                    msg.IsBodyHtml = true;

                    using SmtpClient client = new SmtpClient();
                    client.Host = emailServer;

                    client.Credentials = new System.Net.NetworkCredential(userName, password);

                    if (enableSsl)
                        client.EnableSsl = true;

                    // A blank port means 587, while a non-numeric or non-positive value leaves
                    // SmtpClient's own default port in place.
                    if (smtpPort.Trim() == "")
                        client.Port = 587;
                    else
                    {
                        int port;
                        if (int.TryParse(smtpPort.Trim(), out port) && port > 0)
                            client.Port = port;
                    }

                    client.Send(msg);
                }


            }
            catch (Exception ex)
            {
                // Any failure, including a bad address or an SMTP error, comes back as the
                // exception message instead of being thrown.
                return ex.Message;
            }
            // This text is also returned when emailServer is empty, even though nothing was sent.
            return "E-Mail has been sent successfully.";
        }

    }
}
