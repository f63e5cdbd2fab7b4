namespace Briraria.Platform.GraphQL.Services.DataLoaders;

/// <summary>
/// Layer для даталоадеров.
/// </summary>
public enum DataLoaderScope
{
    /// <summary>
    /// КАЖДЫЙ ЗАПРОС будет иметь свой кэш.<br/>
    /// </summary>
    PerRequest,

    /// <summary>
    /// Кэш из Context.RequestScoped, которыйявляется AsyncLocal.<br/>
    /// В случае настройки DataLoaderDocumentListener.AsyncLocalAccessor = true
    /// Кэш будет хранится в течении всего запроса.
    /// </summary>
    Global
}
