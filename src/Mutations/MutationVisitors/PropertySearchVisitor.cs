using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.Storage.Middleware;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.Mutations.MutationVisitors
{
	/// <summary>
	/// Kept only for compatibility; the search stops at the first data node whose value is the
	/// searched entity.
	/// </summary>
	[Obsolete(message: "Функционал заменен методом IsModified(string propertyName) для сущности")]
	internal class PropertySearchVisitor(PropertyInfo searchProperty, object searchEntity) : BaseMutationVisitor
	{
		/// <summary>
		/// Искомое свойство
		/// </summary>
		private PropertyInfo _searchProperty = searchProperty;

		/// <summary>
		/// Свойство модифицировано (то есть явно присутствует в самой мутации)
		/// </summary>
		public bool IsPropertyFound { get; private set; } = false;

		/// <summary>
		/// Сущность, содержащая свойство
		/// </summary>
		private object _searchEntity = searchEntity;

		/// <summary>
		/// Comparison is by reference, so a copy of the entity never matches.
		/// </summary>
		public override async Task VisitMutationEntityData<TEntity>(MutationEntityData<TEntity> node, IMiddlewareContext baseContextData)
		{
			if (node.EntityValue == _searchEntity)
			{
				// Если свойство присутствует в мутации, то сразу отмечаем как найденное
				IsPropertyFound = node.PropertyNodes.Any(x => x.PropertyInterfaceInfo == _searchProperty);
			}
			else
			{
				// Если сущность несогласованная
				// Погружаемся в навигационные свойства и в конце завершаем работу
				await base.VisitMutationEntityData(node, baseContextData);
			}
		}
	}
}
