namespace WelroRo.Client;

/// <summary>
/// A message the client wants shown in the user's language, remembered as a code plus the parts
/// that vary (INTERFACE.md §6). Process state that keeps only the sentence can never be
/// translated, since by then the only record left is in one language.
/// </summary>
public interface ICodedMessage
{
    string Code { get; }
    /// <summary>
    /// Args hold the varying parts that are filled into the translated text for Code.
    /// </summary>
    object[] Args { get; }
}
