/*
 * Carries the runtime order item, order array and filter types a connection field uses, plus an
 * optional page size that replaces the context's built-in default of 10 when set.
 */
using System;

namespace Briraria.Platform.GraphQL.Services.ResolveFieldContexts
{
    public class ResolveConnectionContextArgs
    {
        public Type OrderItemType { get; set; }
        public Type OrderItemArrayType { get; set; }
        public Type FilterType { get; set; }
        public int? DefaultPageSize { get; set; }   // default is to use built in page size

        public ResolveConnectionContextArgs(Type orderItemType, Type orderItemArrayType, Type filterType, int? defaultPageSize = null)
        {
            OrderItemType = orderItemType;
            OrderItemArrayType = orderItemArrayType;
            FilterType = filterType;
            DefaultPageSize = defaultPageSize;
        }
    }
}
