using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.Services.Tests.Example;
using Briraria.Platform.Storage.Middleware;
using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Shop;
using Xunit;

namespace Briraria.Platform.GraphQL.Services.Tests.Service;

/// <summary>
/// S8: the mutation inspection helpers, called as a custom mutation calls them: inside the resolver of a mutation
/// field, on the context that the mutation path builds from the field's resolve context (ResolverArgs) and on the
/// MutationContext made of it; and in a custom payload method, on the context of the standard mutation whose payload
/// it extends.
/// </summary>
public class MiddlewareContextHelpersTests
{
    [Fact]
    public async Task InspectionHelpers_OnTheContextsOfAMutationField()
    {
        using var backend = new ShopBackend();
        var checkedContexts = 0;
        var field = backend.Executor.ServiceProvider.GetRequiredService<ISchema>().Mutation!.GetField("deleteNote")!;
        field.ApplyMiddleware(next => async resolveContext =>
        {
            var baseContext = new ResolverArgs(resolveContext).BaseContext;
            foreach (IMiddlewareContext context in new IMiddlewareContext[] { baseContext, new MutationContext(baseContext) })
            {
                var input = Assert.IsAssignableFrom<IDictionary<string, object?>>(Assert.Single(context.GetRootArguments()!, a => a.Key == "input").Value);
                Assert.Equal("m1", input["clientMutationId"]);
                Assert.Empty(context.GetNotExistedEntities());
#pragma warning disable CS0618
                Assert.False(await context.IsPropertyExistsInMutation<INote, string>(new Note(), n => n.Text));
#pragma warning restore CS0618
                checkedContexts++;
            }

            return new MutationPayload { Success = true };
        });

        await backend.AssertResultAsync("""mutation { deleteNote(input: { clientMutationId: "m1", pk: { id: 1 } }) { success } }""",
            """{"data":{"deleteNote":{"success":true}}}""");
        Assert.Equal(2, checkedContexts);
    }

    [Fact]
    public async Task InspectionHelpers_InACustomPayloadMethod_SeeTheStandardMutation()
    {
        // ShopApi.OrderChanges asks whether the mutation set the status and which records it did not find (skipped).
        using var backend = new ShopBackend(s => s.Configure<GraphQLOptions>(o => o.IsThrowNotFoundEntityError = false));
        await backend.AssertResultAsync("""
            mutation { updateOrder(input: {data: {id: 2, status: Paid, lines: [{updateOrderLine: {id: 4, quantity: 1}}]}}) {
              success customData { orderChanges { statusSet notFound } } } }
            """,
            """{"data":{"updateOrder":{"success":true,"customData":{"orderChanges":{"statusSet":true,"notFound":["IOrderLine 4"]}}}}}""");
    }
}
