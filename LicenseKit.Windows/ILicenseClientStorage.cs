namespace LicenseKit.Windows;

// The license client's storage contract; LicenseStore implements it directly.
internal interface ILicenseClientStorage
{
    string? Token();
    /// <summary>
    /// Token and subject are passed in one call so both can be replaced together.
    /// </summary>
    void SaveLicense(string token, string subject);
    string? Subject();
    DateTimeOffset? LastSeen();
    void RecordLastSeen(DateTimeOffset when);
    void SignOut();
    string? Get(string key);
    void Set(string key, string value);
    void Remove(string key);
}
