/*
 * Validates world-record keys, operations, values and request payloads against fixed length and
 * character limits, and builds the stored key by adding the "mt_wr_" prefix.
 */
namespace PRIRONOR.Foundation.Public.World;

// Keys and values are namespaced; versioning and ownership remain inside the value.
public static class WorldRecordRules
{
    public const string KeyPrefix = "mt_wr_";
    public const int MaximumKeyLength = 48;
    public const int MaximumValueLength = 60000;
    public const int MaximumRequestLength = 4000;

    public static bool IsValidKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Length > MaximumKeyLength) return false;
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            // Only lowercase ASCII letters, digits, underscore and dot pass; "Boss.1" fails on the
            // capital letter.
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.'))
                return false;
        }
        return true;
    }

    public static bool IsValidOperation(string operation) => IsValidKey(operation);

    /// <summary>
    /// A null value passes here, and null request data passes in IsValidRequest.
    /// </summary>
    public static bool IsValidValue(string value) =>
        value == null || value.Length <= MaximumValueLength;

    public static bool IsValidRequest(string operation, string data) =>
        IsValidOperation(operation) && (data == null || data.Length <= MaximumRequestLength);

    public static string StorageKey(string key) => KeyPrefix + key;
}
