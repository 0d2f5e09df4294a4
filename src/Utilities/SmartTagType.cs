namespace PriveRex.Utilities;

/// <summary>
/// The tag names a template may hold, matched without regard to case: &lt;&lt;guid&gt;&gt;,
/// &lt;&lt;incrementnumber[1]&gt;&gt;, &lt;&lt;randomnumber[1,100]&gt;&gt;, &lt;&lt;randomtext[5,10]&gt;&gt;.
/// </summary>
public enum SmartTagType
{
    Guid,
    IncrementNumber,
    RandomNumber,
    RandomText
}
