/*
 * Gives callers PostgreSQL access and SMTP mail. GetData and ExecuteCommand each open their own
 * connection from the "ConnectionString" entry, which is read once when the instance is created.
 * SendMail reports its outcome as a string instead of throwing.
 */
using System;
using System.Configuration;
using System.Data;
using System.Net;
using System.Net.Mail;
using Npgsql;

namespace ZalneRen
{
    public class FunctionClass
    {
        string sConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ToString();

        public DataTable GetData(string query)
        {
            DataTable dt = new DataTable();
            // Fill opens the adapter's closed connection itself and closes it again afterwards, so
            // nothing else has to manage it.
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(query, sConnectionString))
                da.Fill(dt);
            return dt;
        }

        public void ExecuteCommand(string query)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(sConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(query, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public int StringToInt(string value)
        {
            // The parse result is ignored. Null, empty, non-numeric or out-of-range input leaves
            // result at 0, so "587" gives 587 and "abc" gives 0.
            int.TryParse(value, out int result);
            return result;
        }

        public string SendMail(string to, string from, string subject, string body, string smtpServer, string userName, string password, string port, bool ssl)
        {
            try
            {
                // The port goes through StringToInt, so an unparsable port reaches SmtpClient as
                // 0.
                using (MailMessage mail = new MailMessage(from, to, subject, body) { IsBodyHtml = true })
                using (SmtpClient smtp = new SmtpClient(smtpServer, StringToInt(port)) { EnableSsl = ssl, Credentials = new NetworkCredential(userName, password) })
                    smtp.Send(mail);
                return "Mail sent";
            }
            catch (Exception ex)
            {
                // Any failure while building or sending the message comes back as text prefixed
                // "Mail not sent : ".
                return "Mail not sent : " + ex.Message;
            }
        }
    }
}
