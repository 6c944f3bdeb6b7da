// Stand-in for ABP's Volo.Abp.Sms and Volo.Abp.Emailing senders: nothing is sent; the message, code included,
// is written to the log.
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Sms
{
    public interface ISmsSender
    {
        Task SendAsync(string phoneNumber, string text);
    }

    public class LoggingSmsSender : ISmsSender
    {
        private readonly ILogger<LoggingSmsSender> _logger;

        public LoggingSmsSender(ILogger<LoggingSmsSender> logger)
        {
            _logger = logger;
        }

        public Task SendAsync(string phoneNumber, string text)
        {
            _logger.LogInformation("SMS to {PhoneNumber}: {Text}", phoneNumber, text);
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Emailing
{
    public interface IEmailSender
    {
        /// <summary>
        /// ABP's SendAsync also has an isBodyHtml parameter, true by default, which this stub
        /// lacks.
        /// </summary>
        Task SendAsync(string to, string subject, string body);
    }

    public class LoggingEmailSender : IEmailSender
    {
        private readonly ILogger<LoggingEmailSender> _logger;

        public LoggingEmailSender(ILogger<LoggingEmailSender> logger)
        {
            _logger = logger;
        }

        public Task SendAsync(string to, string subject, string body)
        {
            _logger.LogInformation("Email to {To}, {Subject}: {Body}", to, subject, body);
            return Task.CompletedTask;
        }
    }
}
