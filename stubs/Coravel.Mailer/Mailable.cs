// Stand-in for the Coravel.Mailer package, which no registry here serves: the members the
// project calls. A mailable names its recipients, sender, subject and a Razor view with its model.
namespace Coravel.Mailer.Mail
{
    public class MailRecipient
    {
        public string Email { get; }
        public string Name { get; }

        public MailRecipient(string email, string name = null)
        {
            Email = email;
            Name = name;
        }

        public override string ToString() => Name == null ? Email : $"{Name} <{Email}>";
    }

    public abstract class Mailable<T>
    {
        internal MailRecipient ToRecipient { get; private set; }
        internal MailRecipient FromRecipient { get; private set; }
        internal string SubjectText { get; private set; }
        internal string ViewPath { get; private set; }
        internal T ViewModel { get; private set; }

        public Mailable<T> To(string email)
        {
            ToRecipient = new MailRecipient(email);
            return this;
        }

        public Mailable<T> From(MailRecipient recipient)
        {
            FromRecipient = recipient;
            return this;
        }

        public Mailable<T> Subject(string subject)
        {
            SubjectText = subject;
            return this;
        }

        public Mailable<T> View(string viewPath, T viewModel)
        {
            ViewPath = viewPath;
            ViewModel = viewModel;
            return this;
        }

        public abstract void Build();
    }
}
