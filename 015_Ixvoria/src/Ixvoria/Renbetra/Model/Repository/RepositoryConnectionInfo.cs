/*
 * Holds the settings for connecting to one repository and passes property names to the
 * change-notification methods so that bound views can refresh. HostName, Port, DisplayLabel, the
 * Is*Authentication flags and AuthenticationChoices are computed on every read from Url,
 * TransportMethod and AuthenticationMethod, so the setters of those three also announce the names
 * of the properties that depend on them. Changing AuthenticationMethod clears the fields the new
 * method does not use. Changing to a transport other than REST moves Azure or OpenID Connect
 * authentication back to Windows. Password is kept out of XML serialization, and PasswordEnc
 * carries it in encoded form instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Ixvoria.Renbetra.Model.Repository
{

    /// <summary>
    ///  Information about a repository
    /// </summary>
    public class RepositoryConnectionInfo : NotificationObject
    {
        /// <summary>
        /// URL of the repository.
        /// </summary>
        public string Url
        {
            get { return urlField; }
            set
            {
                // The stored value is trimmed but the incoming one is not, so a value that differs
                // only by surrounding spaces passes this check and raises notifications even
                // though the stored text ends up the same.
                if (string.Equals(urlField, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Null stays null. Any other value loses its leading and trailing whitespace
                // before HostName and Port parse it.
                urlField = value?.Trim();
                OnPropertyChanged("Url");
                // HostName, Port and DisplayLabel are all computed from Url, so they must be
                // announced here or views would keep stale values.
                OnPropertyChanged("HostName");
                OnPropertyChanged("Port");
                OnPropertyChanged("DisplayLabel");
            }
        }
        private string urlField;
 

        public string UserName
        {
            get { return usernameField; }
            set
            {
                if (string.Equals(usernameField, value, StringComparison.Ordinal))
                {
                    return;
                }

                usernameField = value?.Trim();
                OnPropertyChanged("UserName");
            }
        }
        private string usernameField;

        /// <summary>
        /// Password.
        /// </summary>
 
        [XmlIgnore]
        public string Password
        {
            get { return passwordField; }
            set
            {
                if (string.Equals(passwordField, value, StringComparison.Ordinal))
                {
                    return;
                }

                passwordField = value;
                // PasswordEnc is derived from Password, so it is announced whenever Password
                // changes.
                RaisePropertyChanged("PasswordEnc");
                OnPropertyChanged("Password");
            }
        }
        private string passwordField;

        public string PasswordEnc
        {
            get
            {
                // With no password the encoded form is an empty string rather than null.
                if (Password == null) return string.Empty;
                return Password.ToBase64();
            }
            set
            {
                // The comparison is against the current encoded form, so setting the same encoded
                // text again does nothing.
                if (string.Equals(PasswordEnc, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Null or empty values are stored as they are without FromBase64. Only non-empty
                // text is decoded, and the Password setter then raises its own notifications.
                Password = string.IsNullOrEmpty(value) ? value : value.FromBase64();
                RaisePropertyChanged("PasswordEnc");
            }
        }

        public string ClientId
        {
            get { return clientIdField; }
            set
            {
                if (string.Equals(clientIdField, value, StringComparison.Ordinal))
                {
                    return;
                }

                clientIdField = value;
                RaisePropertyChanged("ClientId");
            }
        }
        private string clientIdField;

        public string TenantId
        {
            get { return tenantIdField; }
            set
            {
                if (string.Equals(tenantIdField, value, StringComparison.Ordinal))
                {
                    return;
                }

                tenantIdField = value;
                RaisePropertyChanged("TenantId");
            }
        }
        private string tenantIdField;

        public string OpenIDConnectUrl
        {
            get { return openIdConnectUrlField; }
            set
            {
                if (string.Equals(openIdConnectUrlField, value, StringComparison.Ordinal))
                {
                    return;
                }

                openIdConnectUrlField = value;
                RaisePropertyChanged("OpenIDConnectUrl");
            }
        }
        private string openIdConnectUrlField;

        public string Scope
        {
            get { return scopeField; }
            set
            {
                if (string.Equals(scopeField, value, StringComparison.Ordinal))
                {
                    return;
                }

                scopeField = value;
                RaisePropertyChanged("Scope");
            }
        }
        private string scopeField;

        public string[] Scopes
        {
            get { return scopesField; }
            set
            {
                // For arrays, Equals compares references, so assigning a new array with the same
                // contents still counts as a change and raises the notification.
                if (Equals(scopesField, value))
                {
                    return;
                }

                scopesField = value;
                RaisePropertyChanged("Scopes");
            }
        }
        /// <summary>
        /// These scopes are the default until a caller replaces the array.
        /// </summary>
        private string[] scopesField = new[] { "openid", "email", "offline_access" };

        public string ClientSecret
        {
            get { return clientSecretField; }
            set
            {
                if (string.Equals(clientSecretField, value, StringComparison.Ordinal))
                {
                    return;
                }

                clientSecretField = value;
                RaisePropertyChanged("ClientSecret");
            }
        }
        private string clientSecretField;

        public string ClientCertificateThumbprint
        {
            get { return clientCertificateThumbprintField; }
            set
            {
                if (string.Equals(clientCertificateThumbprintField, value, StringComparison.Ordinal))
                {
                    return;
                }

                clientCertificateThumbprintField = value;
                RaisePropertyChanged("ClientCertificateThumbprint");
            }
        }
        private string clientCertificateThumbprintField;

        public  AzureAuthenticationMode AzureAuthenticationMode
        {
            get { return azureAuthenticationModeField; }
            set
            {
                if (azureAuthenticationModeField == value)
                {
                    return;
                }

                azureAuthenticationModeField = value;
                RaisePropertyChanged("AzureAuthenticationMode");
            }
        }
        private AzureAuthenticationMode azureAuthenticationModeField;

        public string JWT
        {
            get { return jwtField; }
            set
            {
                if (string.Equals(jwtField, value, StringComparison.Ordinal))
                {
                    return;
                }

                jwtField = value;
                RaisePropertyChanged("JWT");
            }
        }
        private string jwtField;

        public string HostName
        {
            get
            {
                // This placeholder is returned both when Url is empty and when the pattern does
                // not match.
                var errorText = "NewRepository";

                if (string.IsNullOrEmpty(Url))
                {
                    return errorText;
                }

                var rx = new Regex(@"^((?<proto>\w+)://)?(?<hostname>[^:/]+)(:(?<port>\d+))?.*$");
                if (rx.IsMatch(Url))
                {
                    var hostName = rx.Match(Url).Result("${hostname}");
                    return hostName;
                }
                else
                {
                    return errorText;
                }
            }
        }

        public int Port
        {
            get
            {
                // The default port is chosen from the transport: 19895 for HttpPlainText, 19894
                // for HttpsBasic or HttpsWs, and 443 for REST and any other value. A port written
                // in Url overrides this choice.
                var port = 443;
                if (TransportMethod == RepositoryTransportMethod.HttpPlainText)
                {
                    port = 19895;
                }
                else if (TransportMethod == RepositoryTransportMethod.HttpsBasic || TransportMethod == RepositoryTransportMethod.HttpsWs)
                {
                    port = 19894;
                }

                else if (TransportMethod == RepositoryTransportMethod.REST)
                {
                    port = 443;
                }


                if (string.IsNullOrEmpty(Url))
                {
                    return port;
                }

                var rx = new Regex(@"^((?<proto>\w+)://)?(?<hostname>[^:/]+)(:(?<port>\d+))?.*$");
                if (rx.IsMatch(Url))
                {
                    var portAsString = rx.Match(Url).Result("${port}");
                    var intPort = port;
                    // When TryParse fails it sets intPort to 0, which discards the default
                    // assigned above. This happens with no port group or with digits too large for
                    // an int, and the check below then falls back to the transport default. For
                    // example, HttpPlainText with "server" gives 19895, and with "server:8080"
                    // gives 8080. An explicit ":0" also falls back.
                    Int32.TryParse(portAsString, out intPort);
                    if (intPort == 0)
                    {
                        return port;
                    }

                    return intPort;
                }
                else
                {
                    return port;
                }
            }
        }

        /// <summary>
        /// Setting true selects Windows and setting false selects UserName. Only this setter writes
        /// the flag, so setting AuthenticationMethod directly leaves it unchanged.
        /// </summary>
        [Obsolete("Use AuthenticationMethod property instead")]
        public bool UseWindowsAuthentication
        {
            get { return useWindowsAuthentication; }
            set
            {
                if (useWindowsAuthentication == value)
                {
                    return;
                }
                useWindowsAuthentication = value;
                RaisePropertyChanged("UseWindowsAuthentication");

                if (useWindowsAuthentication)
                {
                    AuthenticationMethod = RepositoryAuthenticationMethod.Windows;
                }
                else
                {
                    AuthenticationMethod = RepositoryAuthenticationMethod.UserName;
                }

            }
        }
        private bool useWindowsAuthentication;

        public RepositoryAuthenticationMethod AuthenticationMethod
        {
            get { return authenticationMethod; }
            set
            {
                if (authenticationMethod == value)
                {
                    return;
                }
                authenticationMethod = value;
                // The flag properties are announced before the switch below clears fields, and
                // each cleared field then raises its own notification through its setter.
                RaisePropertyChanged("IsAzureOrOpenIdAuthentication");
                RaisePropertyChanged("AuthenticationMethod");
                OnPropertyChanged("IsUserNameAuthentication");
                OnPropertyChanged("IsAzureActiveDirectoryAuthentication");
                OnPropertyChanged("IsOpenIdConnectAuthentication"); 

                // Each case empties the fields that the chosen method does not use. UserName keeps
                // UserName and Password, Azure Active Directory keeps ClientId, TenantId and
                // Scope, and OpenID Connect PKCE keeps ClientId and OpenIDConnectUrl. No case
                // clears ClientSecret, ClientCertificateThumbprint, JWT or
                // AzureAuthenticationMode.
                switch (value)
                {
                    case RepositoryAuthenticationMethod.UserName:

                        ClientId = string.Empty;
                        TenantId = string.Empty;
                        Scope = string.Empty;
                        OpenIDConnectUrl = string.Empty;
                        break;
                    case RepositoryAuthenticationMethod.Windows:
                        ClientId = string.Empty;
                        TenantId = string.Empty;
                        Scope = string.Empty;
                        OpenIDConnectUrl = string.Empty;
                        UserName = string.Empty;
                        Password = string.Empty;
                        break;
                    case RepositoryAuthenticationMethod.AzureActiveDirectory:
                        OpenIDConnectUrl = string.Empty;
                        UserName = string.Empty;
                        Password = string.Empty;
                        break;
                    case RepositoryAuthenticationMethod.OpenIDConnectPKCE:
                        TenantId = string.Empty;
                        Scope = string.Empty;
                        UserName = string.Empty;
                        Password = string.Empty;
                        break;

                }
            }
        }
        private RepositoryAuthenticationMethod authenticationMethod;

        /// <summary>
        /// The method used to communicate with the repository
        /// </summary>
        public RepositoryTransportMethod TransportMethod
        {
            get { return transportMethod; }
            set
            {
                if (transportMethod == value)
                {
                    return;
                }

                transportMethod = value;
                // Port depends on the transport when Url has no explicit port, so it is announced
                // with the transport itself.
                RaisePropertyChanged("Port");
                RaisePropertyChanged("TransportMethod");

                // Azure Active Directory and OpenID Connect are offered only with REST, as
                // AuthenticationChoices shows. If either is selected when leaving REST, the method
                // becomes Windows, and that change also clears the user name, password and token
                // settings.
                if (value != RepositoryTransportMethod.REST)
                {
                    if (AuthenticationMethod == RepositoryAuthenticationMethod.AzureActiveDirectory
                        || AuthenticationMethod == RepositoryAuthenticationMethod.OpenIDConnectPKCE)
                    {
                        AuthenticationMethod = RepositoryAuthenticationMethod.Windows;
                    }
                }
                // This is announced last, after any forced change of authentication method,
                // because the list of choices depends on the new transport.
                OnPropertyChanged("AuthenticationChoices");
            }
        }
        private RepositoryTransportMethod transportMethod = RepositoryTransportMethod.REST;


    
        public string DisplayLabel
        {
            get
            {
                // The Url setter trims input, so a whitespace-only Url is stored as empty and
                // shows the fallback label here.
                if (!System.String.IsNullOrWhiteSpace(Url))
                {
                    return Url;
                }
                else
                {
                    return "Repository";
                }
            }
        }


        public int TimeoutInSeconds
        {
            get { return timeoutInSecondsField; }
            set
            {
                if (timeoutInSecondsField == value)
                {
                    return;
                }

                timeoutInSecondsField = value;
                RaisePropertyChanged("TimeoutInSeconds");
            }
        }
        /// <summary>
        /// The default is 600 seconds, which is ten minutes.
        /// </summary>
        private int timeoutInSecondsField = 600;

        /// <summary>
        /// This and the following flags are computed from AuthenticationMethod and are not written
        /// to XML. The AuthenticationMethod setter announces each of them by name.
        /// </summary>
        [XmlIgnore]
        public bool IsUserNameAuthentication
        {
            get
            {
                return AuthenticationMethod == RepositoryAuthenticationMethod.UserName;
            }
        }

        [XmlIgnore]
        public bool IsAzureActiveDirectoryAuthentication
        {
            get
            {
                return AuthenticationMethod == RepositoryAuthenticationMethod.AzureActiveDirectory;
            }
        }

        [XmlIgnore]
        public bool IsOpenIdConnectAuthentication
        {
            get
            {
                return AuthenticationMethod == RepositoryAuthenticationMethod.OpenIDConnectPKCE;
            }
        }

        [XmlIgnore]
        public bool IsAzureOrOpenIdAuthentication
        {
            get
            {
                // This is true for either token-based method, Azure Active Directory or OpenID
                // Connect PKCE.
                return IsAzureActiveDirectoryAuthentication || IsOpenIdConnectAuthentication;
            }
        }

        [XmlIgnore]
        public ObservableCollection<RepositoryAuthenticationMethod> AuthenticationChoices
        {
            get
            {
                // A new collection is built on every read, so items a caller adds to or removes
                // from it are not kept. Views learn of changes only through the notification sent
                // when TransportMethod changes.
                var choices = new ObservableCollection<RepositoryAuthenticationMethod>();

                // Username and Windows authentication are available for all transports
                choices.Add(RepositoryAuthenticationMethod.UserName);
                choices.Add(RepositoryAuthenticationMethod.Windows);

                // Additional Azure AD and OpenID Connect options are available only for REST transport
                if (TransportMethod == RepositoryTransportMethod.REST)
                {
                    choices.Add(RepositoryAuthenticationMethod.AzureActiveDirectory);
                    choices.Add(RepositoryAuthenticationMethod.OpenIDConnectPKCE);
                }

                return choices;
            }
        }

        /// <summary>
        /// The defaults come from the field initializers: REST transport, a 600-second timeout and
        /// the three default scopes.
        /// </summary>
        public RepositoryConnectionInfo()
        {

        }
    }
}
