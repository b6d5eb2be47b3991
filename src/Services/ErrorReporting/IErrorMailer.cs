/*
 * Contract for sending an error email, with an option to skip launching the mailer.
 */
using System.Threading.Tasks;

namespace Galroza.Services.ErrorReporting
{
    public interface IErrorMailer
    {
        Task SendEmailToDeveloper(string directory, string subjectLine, string bodyContent, bool runMailer = true);
    }
}
