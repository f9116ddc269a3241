/*
 * Decides whether a license XML string is acceptable and returns the edition and expiry it grants.
 * ValidateAsync first bounds the size, then parses with DTDs and external resolution disabled. It
 * requires a single enveloped signature over the whole document, verified with the RSA key the
 * instance was constructed with, before deserializing the registration. It then checks the product
 * name, the expiry against the injected clock and, unless the license allows enterprise
 * deployment, the local hardware read through the supplied callback. Input, signature, product,
 * expiry and hardware failures are reported as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Data.CommandContracts.Services;
using Serilog;

namespace ZentaNex.DesktopBlazor.Services.Licensing;

internal sealed class DatasetsLicenseVerifier(RSAParameters publicKey, TimeProvider clock)
{
    /// <summary>
    /// Both the string length check and the reader's character limit use this cap of 1,048,576
    /// characters.
    /// </summary>
    internal const int MaxXmlLength = 1024 * 1024;
    private static readonly XmlSerializer Serializer = new(typeof(RegistrationInformation));
    /// <summary>
    /// MatchesHardware ignores these values when deciding whether a matched field identifies a
    /// machine. Matching is case-insensitive.
    /// </summary>
    private static readonly HashSet<string> PlaceholderIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "UnknownCpu", "UnknownMotherboard", "UnknownHardDrive", "UnknownNetwork",
        "Unknown", "Default string", "To be filled by O.E.M.", "System Serial Number",
        "Not Specified", "None", "N/A", "FFFFFFFFFFFF"
    };

    /// <summary>
    /// A fixed public key exposed for callers; an instance verifies only with the key given to its
    /// constructor.
    /// </summary>
    internal static readonly RSAParameters StorePublicKey = new()
    {
        Modulus = Convert.FromBase64String("0BjIp/3T7yYS9Lupq83TWtSkR3eMCMYvysPIhwHV2bPiCvIZBx5p1wso1XmvhTJckoNEio3hxIT06NbUUNsrtQ=="),
        Exponent = Convert.FromBase64String("AQAB")
    };

    internal async Task<DatasetsLicense> ValidateAsync(string xml, Func<Task<RegistrationInformation>> readHardware)
    {
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > MaxXmlLength)
        {
            throw new InvalidDataException("The license is empty or too large.");
        }

        // PreserveWhitespace keeps the text as it was signed. Dropping whitespace would change the
        // digest and fail the check.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        RegistrationInformation registration;
        try
        {
            using var stringReader = new StringReader(xml);
            using var reader = XmlReader.Create(stringReader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxXmlLength
            });
            document.Load(reader);
            // The signature is verified on the parsed document before anything is deserialized
            // from it.
            if (!HasStoreSignature(document))
            {
                throw new InvalidDataException("The license signature could not be verified.");
            }

            using var nodeReader = new XmlNodeReader(document);
            registration = Serializer.Deserialize(nodeReader) as RegistrationInformation
                ?? throw new InvalidDataException("The license does not contain a registration.");
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or
                                              CryptographicException or ArgumentException or FormatException)
        {
            throw new InvalidDataException("The license is not a valid signed Renbetra license.");
        }

        // Product names must match one of these three exactly, case included.
        var edition = registration.ProductName switch
        {
            "DatasetsPersonal" => DatasetsEdition.Personal,
            "DatasetsProfessional" => DatasetsEdition.Professional,
            "DatasetsEnterprise" => DatasetsEdition.Enterprise,
            _ => throw new InvalidDataException("The license is for a different product.")
        };
        // A license without an expiration date never expires here, because the lifted < on a null
        // DateTime? is false.
        DateTime? expiration = registration.ExpirationDate?.ToUniversalTime();
        if (expiration < clock.GetUtcNow().UtcDateTime)
        {
            throw new InvalidDataException($"The license expired on {expiration.Value.ToLocalTime():d}.");
        }

        // For enterprise-deploy licenses readHardware is never awaited, so no hardware is read.
        if (!registration.EnterpriseDeploy &&
            !MatchesHardware(registration, await readHardware()))
        {
            throw new InvalidDataException("The license could not be matched to this computer’s hardware.");
        }
        return new DatasetsLicense(registration.ProductName, edition, expiration);
    }

    private bool HasStoreSignature(XmlDocument document)
    {
        const string signatureNamespace = "http://www.w3.org/2000/09/xmldsig#";
        const string enveloped = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
        var signatures = document.GetElementsByTagName("Signature", signatureNamespace);
        // Only one Signature element is accepted, and it must be a direct child of the root
        // element. A second signature, or one placed elsewhere, fails.
        if (signatures.Count != 1 || signatures[0] is not XmlElement signature || signature.ParentNode != document.DocumentElement)
        {
            return false;
        }
        // The throwing resolver keeps signature processing from loading anything outside the
        // document.
        var signed = new SignedXml(document) { Resolver = XmlResolver.ThrowingResolver };
        signed.LoadXml(signature);
        // The single reference must have an empty URI, meaning the whole document, and only the
        // enveloped-signature transform. The signature therefore covers everything except itself.
        if (signed.SignedInfo?.References is not { Count: 1 } references ||
            references[0] is not Reference reference || reference.Uri != string.Empty ||
            reference.TransformChain.Count != 1 || reference.TransformChain[0].Algorithm != enveloped)
        {
            return false;
        }
        using var key = RSA.Create();
        key.ImportParameters(publicKey);
        return signed.CheckSignature(key);
    }

    /// <summary>
    /// Compares four license and machine fields in pairs. For example, if CPU, board and MAC match
    /// with a real MAC and only the drive differs, that is one mismatch plus a distinct id, so the
    /// check passes; two differing fields fail.
    /// </summary>
    private static bool MatchesHardware(RegistrationInformation license, RegistrationInformation machine)
    {
        (string Expected, string? Actual)[] pairs =
        [
            (license.CpuId, machine.CpuId),
            (license.MotherboardId, machine.MotherboardId),
            (license.PrimaryHardDriveId, machine.PrimaryHardDriveId),
            (license.MacAddresses, machine.MacAddresses)
        ];
        var mismatches = 0;
        var hasDistinctId = false;
        foreach (var (expected, actual) in pairs)
        {
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                mismatches++;
                continue;
            }
            // A matched field counts as distinct when one of its |-separated values is not a
            // placeholder and has a letter or digit other than 0. Matches made up only of
            // placeholders therefore never pass.
            hasDistinctId |= actual is not null &&
                             actual.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                                 .Any(value => !PlaceholderIds.Contains(value) &&
                                               value.Any(character => char.IsLetterOrDigit(character) && character != '0'));
        }
        return hasDistinctId && mismatches <= 1;
    }
}
