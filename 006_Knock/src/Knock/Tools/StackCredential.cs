using System;
using System.DirectoryServices.ActiveDirectory;

namespace Knock.Tools
{
    public class StackCredential
    {
        //{PRODUCT}\\[domain\\]{username}
        private string _RawUsername;
        private string _Password;
        private string _Domain;
        private string _Username;

        public StackCredential(string username, string password)
        {
            this._RawUsername = username != null ? username.Trim() : null;
            this._Password = password != null ? password.Trim() : null;

            if (username != null && username.Contains("\\"))
            {
                // The backslash is checked before "@", so "corp\jo@x" gives domain "corp" and user
                // "jo@x". Only the first backslash splits, so "corp\jo\x" gives user "jo\x".
                this._Domain = username.Substring(0, username.IndexOf("\\")).Trim();
                this._Username = username.Substring(username.IndexOf("\\") + 1).Trim();
            }
            else if (username != null && username.Contains("@"))
            {
                // For the "@" form the text before the sign is the user and the text after it the
                // domain.
                this._Username = username.Substring(0, username.IndexOf("@")).Trim();
                this._Domain = username.Substring(username.IndexOf("@") + 1).Trim();
            }
            else
            {
                // With no separator the domain stays null, and DomainedUsername then returns the
                // bare user name.
                this._Username = username != null ? username.Trim() : null;
            }
        }

        public string Username
        {
            get
            {
                return this._Username;
            }
        }

        public string DomainedUsername
        {
            get
            {
                // This is null only when the constructor received a null user name.
                if (this._Username == null)
                    return null;

                if (!String.IsNullOrEmpty(this._Domain))
                {
                    // Either input form comes back in backslash form, so "jo@corp" yields
                    // "corp\jo".
                    return string.Format("{0}\\{1}", this._Domain, this._Username);
                }

                return this._Username;
            }
        }

        public string Domain
        {
            get
            {
                return this._Domain;
            }
        }

        public string Password
        {
            get
            {
                return this._Password;
            }
        }

        /// <summary>
        /// Gets the name of the current computer domain.
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentComputerDomainName()
        {
            using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain())
            {
                if (domain != null)
                {
                    return domain.Name;
                }
            }

            return null;
        }
    }
}
