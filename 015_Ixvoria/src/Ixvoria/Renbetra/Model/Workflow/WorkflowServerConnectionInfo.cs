using System;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Workflow
{
    /// <summary>
    /// Represents all information required for a repository to connect to a workflow server.
    /// </summary>
    public class WorkflowServerConnectionInfo : NotificationObject
    {
        private string UrlField;
        /// <summary>
        /// Gets or sets the URL of the workflow server.
        /// </summary>
        /// <value>The URL.</value>
        public string Url
        {
            get
            {
                return UrlField;
            }
            set
            {
                // String.Equals here is ordinal, so only an exact match skips the update.
                if (String.Equals(UrlField, value))
                {
                    return;
                }
                UrlField = value;
                OnPropertyChanged("Url");
                // DisplayLabel is derived from Url, so it is announced with every Url change.
                OnPropertyChanged("DisplayLabel");
            }
        }

        private RepositoryAuthenticationMethod AuthenticationMethodField;
        /// <summary>
        /// Gets or sets the authentication method.
        /// </summary>
        /// <value>The authentication method.</value>
        public RepositoryAuthenticationMethod AuthenticationMethod
        {
            get
            {
                return AuthenticationMethodField;
            }
            set
            {
                if (AuthenticationMethodField == value)
                {
                    return;
                }
                AuthenticationMethodField = value;
                OnPropertyChanged("AuthenticationMethod");
            }
        }

        /// <summary>
        /// UserName and Password only matter with username-and-password authentication. Nothing
        /// here clears them when AuthenticationMethod changes.
        /// </summary>
        private string UserNameField;
        /// <summary>
        /// Gets or sets the name of the user if the authentication method is username and password.
        /// </summary>
        /// <value>The name of the user.</value>
        public string UserName
        {
            get
            {
                return UserNameField;
            }
            set
            {
                if (String.Equals(UserNameField, value))
                {
                    return;
                }
                UserNameField = value;
                OnPropertyChanged("UserName");
            }
        }

        private string PasswordField;
        /// <summary>
        /// Gets or sets the password if the authentication method is username and password.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            get
            {
                return PasswordField;
            }
            set
            {
                if (String.Equals(PasswordField, value))
                {
                    return;
                }
                PasswordField = value;
                OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// Gets the display label, which is the URL of the workflow server if present or "Workflow Server" otherwise.
        /// </summary>
        /// <value>The display label.</value>
        public string DisplayLabel
        {
            get
            {
                // A null, empty or whitespace-only Url falls back to the fixed text; for example,
                // "  " shows "Workflow Server".
                if (!string.IsNullOrWhiteSpace(this.Url))
                {
                    return this.Url;
                }
                return "Workflow Server";
            }
        }

    }
}
