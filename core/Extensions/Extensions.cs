using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Core.Extensions;

/// <summary>
/// Helpers for "provider/model" strings.
/// </summary>
public static class ModelStringExtensions
{
    /// <summary>
    /// Splits "provider/model" at the first '/', e.g. "a/b/c" gives ("a", "b/c").
    /// </summary>
    /// <exception cref="ArgumentException">There is no '/' or one side of it is empty.</exception>
    public static (string ProviderName, string ModelName) ParseProviderModel(this string model)
    {
        var slash = model.IndexOf('/');
        if (slash <= 0 || slash == model.Length - 1)
        {
            throw new ArgumentException($"Model '{model}' must have the form 'provider/model'", nameof(model));
        }

        return (model[..slash], model[(slash + 1)..]);
    }
}

/// <summary>
/// Helpers for reading an AiResponse.
/// </summary>
public static class AiResponseExtensions
{
    /// <summary>
    /// The text that the model answered.
    /// </summary>
    public static string? GetTextContent(this AiResponse response) => response.Content;

    /// <summary>
    /// True when the response carries no error.
    /// </summary>
    public static bool IsSuccess(this AiResponse response) => response.Error == null;
}
