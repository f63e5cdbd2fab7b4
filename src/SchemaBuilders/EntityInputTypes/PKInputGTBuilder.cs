using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.Types;
using GraphQL.Types;
using System.Reflection.Metadata;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders.EntityInputTypes
{
	/// <summary>
	/// Билдер типа ввода для PK
	/// </summary>
	public class PKInputGTBuilder : BaseGTBuilder
	{
		/// <summary>
		/// Создание билдера типа ввода для PK
		/// </summary>
		public PKInputGTBuilder(BaseGTBuilderArgs args) : base(args)
		{

		}

		/// <summary>
		/// Обеспечить существование типа для PK GT
		/// </summary>
		public void EnsureType(GqlEntityAdapter entity)
		{
			// Each entity's key input type is built once and reused.
			if (entity.PKInputGT != null)
				return;

			// Entities without root mutations get no key input type, so PKInputGT stays null for
			// them.
			if (!entity.SupportsRootMutations)
				return;

			var resultType = new BrirariaInputObjectGraphType();
			// Cached before the fields are filled, so a second EnsureType call for the same entity
			// returns at once.
			entity.PKInputGT = resultType; //ложим в кэш
			resultType.Name = GqlRules.PKInputTypeName(entity);
			resultType.Description = StringExtenions.F(Properties.Resources.DeletionData, entity.Name);

			//формируем возможный набор параметров, не разделяя их по PK
			AddPKFieldsToGT(entity, resultType);

			Schema.RegisterType(resultType);
		} 
	}
}
