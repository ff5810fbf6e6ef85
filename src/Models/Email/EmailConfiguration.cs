/*
 * Holds SMTP connection settings: server, port, whether SSL is used, and login credentials.
 */
namespace Landeza.Server.Common.Models.Email;

public class EmailConfiguration
{
    public string SmtpServer { get; set; }
    public int SmtpPort { get; set; }
    public bool UseSSL { get; set; }
    public string SmtpUsername { get; set; }
    public string SmtpPassword { get; set; }
}
