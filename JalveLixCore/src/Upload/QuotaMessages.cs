/*
 * Maps error text to a fixed set of user-facing limit messages by case-insensitive substring
 * matching. TryExplain prefers an ApiException's own message. For status 400 or 429 it checks
 * daily and video limits, and for 400 only it checks size. It then runs the daily, size and video
 * checks again on the text whatever the exception type. The upload client and the retry policy use
 * it to turn limit errors into QuotaException and to stop retrying them.
 */
namespace JalveLix.Core.Upload;

// Keeps user-facing copy in one place instead of scattering it across surfaces.
public static class QuotaMessages
{
    public const string DailyLimit = "You've reached the limit of 20 uploads a day. You can try again tomorrow.";
    public const string SizeLimit = "This file is over the 2 GB upload limit.";
    public const string VodSizeLimit = "This video is over the 8 GB upload limit.";
    public const string VodDailyLimit = "You've reached the limit of 3 videos a day. You can try again tomorrow.";
    public const string VodPerLogLimit = "This log already has the limit of 3 videos.";
    public const string VodStoredLimit = "This video would go over the 40 GB stored video limit.";

    public static bool TryExplain(Exception exception, out string message)
    {
        var text = exception.Message ?? "";
        if (exception is ApiException api)
        {
            text = string.IsNullOrWhiteSpace(api.Message) ? text : api.Message;
            if (api.StatusCode is 400 or 429 && IsDailyLimit(text))
            {
                message = DailyLimit;
                return true;
            }
            if (api.StatusCode == 400 && IsSizeLimit(text))
            {
                message = SizeLimit;
                return true;
            }
            // Video limits come back with their own wording.
            if (api.StatusCode is 400 or 429 && TryExplainVod(text, out message))
                return true;
        }
        // These checks also cover non-API exceptions and API statuses other than 400 and 429, so
        // limit wording in, for example, a 500 body still maps.
        if (IsDailyLimit(text))
        {
            message = DailyLimit;
            return true;
        }
        if (IsSizeLimit(text))
        {
            message = SizeLimit;
            return true;
        }
        if (TryExplainVod(text, out message))
            return true;
        message = "";
        return false;
    }

    // Video limits get their own messages.
    public static bool TryExplainVod(string text, out string message)
    {
        // Order decides overlaps: a text naming both 8 GB and 40 GB maps to the video size
        // message, because 8 GB is checked first.
        if (text.Contains("8 GB", StringComparison.OrdinalIgnoreCase) || text.Contains("8GB", StringComparison.OrdinalIgnoreCase))
        {
            message = VodSizeLimit;
            return true;
        }
        if (text.Contains("40 GB", StringComparison.OrdinalIgnoreCase) || text.Contains("stored VOD limit", StringComparison.OrdinalIgnoreCase))
        {
            message = VodStoredLimit;
            return true;
        }
        if (text.Contains("this log already has the limit", StringComparison.OrdinalIgnoreCase))
        {
            message = VodPerLogLimit;
            return true;
        }
        if (text.Contains("3 videos per day", StringComparison.OrdinalIgnoreCase) || text.Contains("VOD limit of 3", StringComparison.OrdinalIgnoreCase))
        {
            message = VodDailyLimit;
            return true;
        }
        message = "";
        return false;
    }

    /// <summary>
    /// The third clause needs both phrases anywhere in the text. "upload limit of 5 per day"
    /// matches, while "upload limit reached today" does not.
    /// </summary>
    public static bool IsDailyLimit(string text) =>
        text.Contains("20 files per day", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("upload limit of 20", StringComparison.OrdinalIgnoreCase) ||
        (text.Contains("per day", StringComparison.OrdinalIgnoreCase) && text.Contains("upload limit", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both spellings, with and without the space, are accepted. In TryExplain this check runs
    /// before the video checks.
    /// </summary>
    public static bool IsSizeLimit(string text) =>
        text.Contains("2 GB", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("2GB", StringComparison.OrdinalIgnoreCase);
}
