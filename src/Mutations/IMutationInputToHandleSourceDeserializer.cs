/*
 * Turns a mutation input string into an IHandleSource; CanDeserialize reports whether an
 * implementation accepts a given string.
 */
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob.HandleSources;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public interface IMutationInputToHandleSourceDeserializer
    {
        [Obsolete("Use DeserializeAsync(string source, IMiddlewareContext middlewareContext)")]
        IHandleSource Deserialize(string source) => throw new NotImplementedException("Default method not implemented");

        /// <summary>
        /// By default this wraps the synchronous Deserialize, whose own default throws
        /// NotImplementedException, so implementers must override at least one of the two.
        /// </summary>
        Task<IHandleSource> DeserializeAsync(string source, IMiddlewareContext middlewareContext) => Task.FromResult(Deserialize(source));

        bool CanDeserialize( string source);
    }
}
