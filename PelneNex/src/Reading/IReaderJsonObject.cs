namespace PelneNex.Reading;

/// <summary>
/// One JSON object of a node. Keys match without case, with underscores as spaces, and with or without the
/// <see cref="Keys.PackageModifier"/> or <see cref="Keys.RangeModifier"/> that tells where the value is kept.
/// </summary>
public interface IReaderJsonObject : IDisposable
{
    IEnumerable<string> GetProperties(bool includeModifiers = false);

    long GetInteger(string key, long fallback = 0);

    string GetString(string key, string fallback = "");

    IReaderJsonObject GetObject(string key);

    long[] GetIntegerArray(string key, long[] fallback = null, long expectedLength = -1);

    IReaderJsonObject[] GetObjectArray(string key);

    byte[] GetBinary(string key);
}
