namespace WelroRo.Client;

/// <summary>
/// An error the user is shown: the sentence in English, plus the code and the varying parts that
/// a translated text is built from (see <see cref="ICodedMessage"/>).
/// </summary>
public class ClientException(string message, string? code = null, params object[] args)
    : Exception(message), ICodedMessage
{
    public string Code { get; } = code ?? "";
    public object[] Args { get; } = args;
}

/// <summary>An invalid operation that also carries a code for translation.</summary>
public class CodedInvalidOperationException(string message, string? code = null, params object[] args)
    : InvalidOperationException(message), ICodedMessage
{
    public string Code { get; } = code ?? "";
    public object[] Args { get; } = args;
}
