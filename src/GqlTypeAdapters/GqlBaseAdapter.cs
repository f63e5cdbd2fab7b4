/*
 * Wraps a raw type part for GraphQL schema building, exposing its name and namespace and, only
 * when the raw part supports a C# interface, the two GraphQL interface names. It also builds
 * localized names and descriptions from a ResourceManager, reading the keys "<key>_name" and
 * "<key>_description". Trailing dots are trimmed off those strings, and a single dot is added back
 * when the text is assembled.
 */
using System.Resources;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
	public abstract class GqlBaseAdapter : IGqlInterfacedTypePartAdapter
	{
		public TypePartAdapter BaseRaw { get; }

		public string Name => BaseRaw.Name;

		public string Namespace => BaseRaw.Namespace;

		public string GqlInterfaceName { get; }

		public string GqlFinalInterfaceName { get; }

		public bool SupportsInterface => BaseRaw.SupportsCSInterface;

		public GqlBaseAdapter(TypePartAdapter raw)
		{
			BaseRaw = raw;

			// When the raw part has no C# interface, GqlInterfaceName and GqlFinalInterfaceName
			// stay null.
			if(raw.SupportsCSInterface)
			{
				GqlInterfaceName = GqlRules.InterfaceName(Name);
				GqlFinalInterfaceName = GqlRules.FinalInterfaceName(Name);
			}
		}

		/// <summary>
		/// Returns null when there is no resource manager or no "&lt;key&gt;_name" entry. The name
		/// is trimmed of whitespace, then of trailing commas and dots, then of whitespace again, so
		/// " Order., " becomes "Order", or "Order." when endWithDot is set.
		/// </summary>
		protected string ComposeName(ResourceManager resourceManager, string keyMainPart, bool endWithDot = false)
		{
			if(resourceManager == null)
			{
				return null;
			}
			
			string name = resourceManager.GetString($"{keyMainPart}_name");
			name = name?.Trim().TrimEnd(',', '.').TrimEnd();

			if(endWithDot && name.HasValue())
			{
				name += ".";
			}

			return name;
		}

		/// <summary>
		/// Unlike ComposeName, this returns empty strings rather than null for missing data, and it
		/// strips only trailing dots, so "Client. " becomes "Client".
		/// </summary>
		protected (string, string) GetNameAndDescriptionByKey(ResourceManager resourceManager, string keyMainPart)
		{
			if(resourceManager == null)
			{
				return (string.Empty, string.Empty);
			}

			string name = resourceManager.GetString($"{keyMainPart}_name");
			string description = resourceManager.GetString($"{keyMainPart}_description");

			name = name?.Trim() ?? string.Empty;
			description = description?.Trim() ?? string.Empty;

			name = name.TrimEnd('.');
			description = description.TrimEnd('.');

			return (name, description);
		}

		public string GetGqlTypeLocalizedName(ResourceManager resourceManager, bool endWithDot = false)
		{
			// Falls back to the raw type name when no localized name is found.
			string name = ComposeName(resourceManager, Name, endWithDot);

			if(name.HasValue())
			{
				return name;
			}

			return endWithDot ? Name + "." : Name;
		}

		/// <summary>
		/// The format receives the name as {0} and the description as {1}; the description gets
		/// back the one dot that was trimmed, and an empty description leaves {1} empty.
		/// </summary>
		public string GetGqlTypeDescription(ResourceManager resourceManager, string format)
		{
			(string name, string description) = GetNameAndDescriptionByKey(resourceManager, Name);

			if(string.IsNullOrEmpty(name))
			{
				name = Name;
			}

			if(!string.IsNullOrEmpty(description))
			{
				description += ".";
			}

			return string.Format(format, name, description);
		}

		[Obsolete("Метод устарел. Используйте GetFieldDescription(ResourceManager, IGqlBasePropertyAdapter<EntityBasePropertyInfo>, string)")]
		public string GetFieldDescription(ResourceManager resourceManager, EntityBasePropertyInfo propInfo,
			string additionalText = "") => 
			GetFieldDescription_Implementation(resourceManager, propInfo.Name, additionalText);

		public string GetFieldDescription(ResourceManager resourceManager, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo,
			string additionalText = "") => 
			GetFieldDescription_Implementation(resourceManager, propInfo.Name, additionalText);

		/// <summary>
		/// The key is "&lt;TypeName&gt;_&lt;propertyName&gt;". Each part ends with a dot, and a
		/// space is added only between non-empty parts. For example, name "Amount", description
		/// "Total sum" and additional text "Read-only" give "Amount. Total sum. Read-only".
		/// </summary>
		private string GetFieldDescription_Implementation(ResourceManager resourceManager, string propertyName,
			string additionalText = "")
		{
			(string name, string description) = GetNameAndDescriptionByKey(resourceManager, $"{Name}_{propertyName}");

			var sb = new System.Text.StringBuilder(name);

			if(name.HasValue())
			{
				sb.Append(".");
			}

			// A space is needed only if something precedes the description, so a missing name does
			// not leave a leading space.
			if(sb.Length > 0 && description.HasValue())
			{
				sb.Append(" ");
			}

			sb.Append(description);

			if(description.HasValue())
			{
				sb.Append(".");
			}

			if(sb.Length > 0 && additionalText.HasValue())
			{
				sb.Append(" ");
			}

			if(additionalText.HasValue())
			{
				sb.Append(additionalText);
			}

			return sb.ToString();
		}
	}
}
