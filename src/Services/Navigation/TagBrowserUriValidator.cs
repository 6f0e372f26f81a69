using System.Globalization;
using System.Web;

namespace LorraTix.Services.Navigation;

/// <summary>
/// Checks a signed Cloud Storage download URL: an https URL on the Cloud Storage host, the
/// X-Goog-Credential signer, and whether X-Goog-Date plus X-Goog-Expires is still in the future.
/// </summary>
public class TagBrowserUriValidator
{
    // Define your expected service account
    const string ExpectedServiceAccount = "service-runner@sample-project-000000.iam.gserviceaccount.com";

    // Apple testing/debug URLs - downloaded directly from embedded blob attributes
    const string AppleTestingBaseUrl = "https://storage.googleapis.com/sample-distribution-bucket/";

    // Host of the signed Cloud Storage URLs
    const string StorageHost = "storage.googleapis.com";

    /// <summary>
    /// Returns false instead of throwing; a relative or malformed URL throws in the Uri
    /// constructor, and that exception is caught.
    /// </summary>
    public static bool ValidateUrl(string url)
    {
        try
        {
            // 1. Parse the URL
            var uri = new Uri(url);
            var pathSegments = uri.AbsolutePath;

            // 2. Extract query parameters
            var queryParams = HttpUtility.ParseQueryString(uri.Query);

            // 3. Validate scheme and host
            if (uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals(StorageHost, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Invalid host.");
                return false;
            }

            // 5. Validate service account
            if (!ValidateServiceAccount(queryParams["X-Goog-Credential"]))
            {
                Console.WriteLine("Invalid service account.");
                return false;
            }

            // 6. Validate request timestamp and expiration
            var requestTimestamp = queryParams["X-Goog-Date"];
            var expires = queryParams["X-Goog-Expires"];
            if (!ValidateTimestamp(requestTimestamp, expires))
            {
                Console.WriteLine("URL has expired.");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Validation failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Validates URL specifically for workpack downloads, allowing both pre-signed and direct testing URLs
    /// </summary>
    public static bool ValidateUrlForWorkpackDownload(string url)
    {
        // URLs under the testing base, matched ignoring case, skip the credential and expiry
        // checks; every other URL goes through ValidateUrl.
        try
        {
            var uri = new Uri(url);

            // Check if this is an Apple testing/debug URL embedded in blob attributes
            if (url.StartsWith(AppleTestingBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                // For Apple testing URLs, just validate the basic URL format and path
                var path = uri.AbsolutePath;
                // Only requires a dot somewhere in the path, e.g. "/bucket/pack.zip" passes while
                // "/bucket/" fails.
                bool isValid = !string.IsNullOrEmpty(path) && path.Contains('.');

                return isValid;
            }

            // For regular URLs, use the full validation including pre-signed URL parameters
            return ValidateUrl(url);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Validation failed: " + ex.Message);
            return false;
        }
    }

    static bool ValidateServiceAccount(string? credential)
    {
        if (string.IsNullOrEmpty(credential))
        {
            return false;
        }

        // The credential needs at least five slash-separated parts; only the first part, the
        // signer, is compared, ignoring case.
        var credentialParts = credential.Split(['/'], StringSplitOptions.None);

		if (credentialParts.Length < 5)
        {
            return false;
        }
        //currently we are using default service compute account from google cloud run instances

        return credentialParts[0].Equals(ExpectedServiceAccount, StringComparison.OrdinalIgnoreCase);
    }

    static bool ValidateTimestamp(string? date, string? expires)
    {
        if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(expires))
        {
            return false;
        }

        // Expects the compact UTC form yyyyMMddTHHmmssZ. Any other shape fails.
        if (!DateTime.TryParseExact(date, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsedDate))
        {
            return false;
        }

        if (!int.TryParse(expires, out var expirationInSeconds))
        {
            return false;
        }

        // For example, a request time of 12:00:00 with X-Goog-Expires 900 stays valid through
        // 12:15:00 inclusive.
        var expirationTime = parsedDate.AddSeconds(expirationInSeconds);
        return DateTime.UtcNow <= expirationTime;
    }
}
