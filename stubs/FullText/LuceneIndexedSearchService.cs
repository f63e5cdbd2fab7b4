// Stands in for the full-text search server behind IIndexedSearchService (the platform's client of the
// search index). At each search it reads the searched entity's rows from the model's data context, indexes
// their full-text fields (the model's full-text="true" properties) in memory with Lucene.Net, and answers
// from that index: primary keys, scores, sort values for search-after paging, highlights, and a notification
// when the search text is no valid query.
using System.Globalization;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Ordering;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.QueryParsers.Simple;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.FullText;

/// <summary>
/// Searches the full-text fields of the <paramref name="model"/>'s entities, read from their data contexts in
/// <paramref name="services"/> (the request's services).
/// </summary>
public sealed class LuceneIndexedSearchService(MetadataAdapter model, IServiceProvider services) : IIndexedSearchService
{
    private const LuceneVersion Version = LuceneVersion.LUCENE_48;
    private const string ScoreField = "_FtScore";
    private const string RowField = "_row";
    private const int FragmentsPerField = 3;

    public async Task InitFilterAsync(FullTextFilter filter, CancellationToken cancellationToken)
    {
        var entity = model.AllEntities.FirstOrDefault(e => e.CSInterfaceFullName == filter.EntityType.FullName)
                     ?? throw new NotSupportedException($"{filter.EntityType.Name} is no entity of the model.");
        var textFields = entity.ApiPropertiesIncludingBase.OfType<EntitySimplePropertyInfo>()
            .Where(p => p.SupportsFullText).Select(p => p.Name).ToArray();
        var searched = filter.IsGroup
            ? entity.FTGroupsIncludingBase.Any(g => g.Name == filter.PropertyName) ? textFields : null
            : textFields.Contains(filter.PropertyName) ? [filter.PropertyName] : null;
        if (searched == null)
            throw new NotSupportedException($"{filter.PropertyName} is no full-text field or group of {entity.Name}.");

        var index = new SearchIndex(entity.PK!.Properties.Select(p => filter.EntityType.GetRequiredProperty(p.Name)).ToArray(),
            textFields.Select(filter.EntityType.GetRequiredProperty).ToArray(), searched);
        index.Build(await LoadAsync(filter.EntityType, entity.DataContextInterface.FullName, cancellationToken));
        try
        {
            var parser = searched.Length == 1
                ? new QueryParser(Version, searched[0], index.Analyzer)
                : new MultiFieldQueryParser(Version, searched, index.Analyzer);
            index.Query = parser.Parse(filter.Value);
        }
        catch (ParseException)
        {
            index.Query = new SimpleQueryParser(index.Analyzer, searched.ToDictionary(f => f, _ => 1f)).Parse(filter.Value)
                          ?? new BooleanQuery();
            index.Notification = $"The search text \"{filter.Value}\" is no valid query; its words were searched.";
        }
        filter.FullTextData = index;
    }

    public Task SearchAsync(FullTextFilter filter, IndexerSearchArgs args, CancellationToken cancellationToken)
    {
        var index = GetIndex(filter);
        var before = args.ShouldSearchAfter == false;
        var sortFields = args.SortFields.Select(f => index.GetSortField(f.Item1, f.Item2, before)).ToArray();
        var after = args.SortValues == null
            ? null
            : new FieldDoc(int.MaxValue, float.NaN, sortFields.Zip(args.SortValues, ToLucene).ToArray());
        var docs = index.Searcher.SearchAfter(after, index.Query, null, args.Size, new Sort(sortFields), true, false)
            .ScoreDocs.Cast<FieldDoc>().ToList();
        // A search before the sort values walks the inverted order from them: the nearest hits come first.
        if (before)
            docs.Reverse();
        index.BatchHits = docs.Select(index.ToHit).ToList();
        if (args.IncludeHighlight)
            index.FillHighlights(index.BatchHits);
        return Task.CompletedTask;
    }

    public Task FillHighlightsAsync(FullTextFilter filter, IEnumerable<FullTextResultHit>? hits,
        CancellationToken cancellationToken)
    {
        var index = GetIndex(filter);
        index.FillHighlights(hits ?? index.ProvedHits ?? []);
        return Task.CompletedTask;
    }

    private static SearchIndex GetIndex(FullTextFilter filter) => filter.FullTextData as SearchIndex
        ?? throw new InvalidOperationException($"{nameof(InitFilterAsync)} has not prepared the search.");

    /// <summary>The rows of the data context's set of the entity interface, untracked.</summary>
    private async Task<IReadOnlyList<object>> LoadAsync(Type entityType, string dataContextName,
        CancellationToken cancellationToken)
    {
        var dataContextType = entityType.Assembly.GetType(dataContextName)
                              ?? throw new InvalidOperationException($"No data context {dataContextName}.");
        var setType = typeof(IQueryable<>).MakeGenericType(entityType);
        var set = dataContextType.GetInterfaces().Prepend(dataContextType).SelectMany(t => t.GetProperties())
                      .FirstOrDefault(p => p.PropertyType == setType)
                  ?? throw new InvalidOperationException($"{dataContextName} has no set of {entityType.Name}.");
        var rows = set.GetValue(services.GetRequiredService(dataContextType))!;
        return await (Task<IReadOnlyList<object>>)typeof(LuceneIndexedSearchService)
            .GetMethod(nameof(ListAsync), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(entityType).Invoke(null, [rows, cancellationToken])!;
    }

    private static async Task<IReadOnlyList<object>> ListAsync<T>(IQueryable<T> rows, CancellationToken cancellationToken)
        where T : class
        => await rows.AsNoTracking().ToListAsync(cancellationToken);

    /// <summary>A sort value of a hit (or of a cursor) as Lucene compares it for that sort field.</summary>
    private static object? ToLucene(SortField field, object? value) => value == null
        ? null
        : field.Type switch
        {
            SortFieldType.SCORE => J2N.Numerics.Single.GetInstance(Convert.ToSingle(value, CultureInfo.InvariantCulture)),
            SortFieldType.INT64 => J2N.Numerics.Int64.GetInstance(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
            _ => new BytesRef(Convert.ToString(value, CultureInfo.InvariantCulture))
        };

    /// <summary>
    /// The index of one search: the rows, their Lucene documents, the query and the hits of the last batch.
    /// </summary>
    private sealed class SearchIndex(System.Reflection.PropertyInfo[] keys, System.Reflection.PropertyInfo[] textFields,
        string[] searched) : FullTextData
    {
        private readonly Dictionary<FullTextResultHit, object> _rowOfHit = new(ReferenceEqualityComparer.Instance);
        private IReadOnlyList<object> _rows = [];

        public StandardAnalyzer Analyzer { get; } = new(Version);
        public IndexSearcher Searcher { get; private set; } = null!;
        public Query Query { get; set; } = null!;

        /// <summary>
        /// One document per row: the keys and full-text fields as sortable values, the full-text fields also
        /// as searched text.
        /// </summary>
        public void Build(IReadOnlyList<object> rows)
        {
            _rows = rows;
            FullTextFields = keys.Concat(textFields).Select(p => p.Name).ToHashSet();
            var directory = new RAMDirectory();
            using (var writer = new IndexWriter(directory, new IndexWriterConfig(Version, Analyzer)))
            {
                for (var row = 0; row < rows.Count; row++)
                {
                    var document = new Document { new StoredField(RowField, row) };
                    foreach (var key in keys)
                        document.Add(IsInteger(key.PropertyType)
                            ? new NumericDocValuesField(key.Name, Convert.ToInt64(key.GetValue(rows[row])))
                            : new SortedDocValuesField(key.Name, new BytesRef(Convert.ToString(key.GetValue(rows[row]),
                                CultureInfo.InvariantCulture))));
                    foreach (var field in textFields)
                        if (field.GetValue(rows[row]) is string text)
                        {
                            document.Add(new TextField(field.Name, text, Field.Store.NO));
                            document.Add(new SortedDocValuesField(field.Name, new BytesRef(text)));
                        }
                    writer.AddDocument(document);
                }
            }
            Searcher = new IndexSearcher(DirectoryReader.Open(directory));
        }

        public SortField GetSortField(string path, SortDirection direction, bool invert)
        {
            var descending = (direction == SortDirection.Descending) ^ invert;
            if (path == ScoreField)
                return new SortField(null, SortFieldType.SCORE, !descending);
            if (!FullTextFields.Contains(path))
                throw new NotSupportedException($"The full-text index cannot sort by {path}.");
            var key = keys.FirstOrDefault(k => k.Name == path);
            return new SortField(path, key != null && IsInteger(key.PropertyType) ? SortFieldType.INT64 : SortFieldType.STRING,
                descending);
        }

        public FullTextResultHit ToHit(FieldDoc doc)
        {
            var row = _rows[Searcher.Doc(doc.Doc).GetField(RowField).GetInt32Value()!.Value];
            var hit = new FullTextResultHit
            {
                Keys = keys.ToDictionary(k => k.Name, k => k.GetValue(row)),
                Score = doc.Score,
                SortValues = doc.Fields.Select(value => value switch
                {
                    J2N.Numerics.Single score => (object?)(double)score.ToSingle(),
                    J2N.Numerics.Int64 number => number.ToInt64(),
                    BytesRef text => text.Utf8ToString(),
                    _ => value
                }).ToArray()
            };
            _rowOfHit[hit] = row;
            return hit;
        }

        /// <summary>Per searched field with a match: its best fragments, the matched words in &lt;em&gt;.</summary>
        public void FillHighlights(IEnumerable<FullTextResultHit> hits)
        {
            foreach (var hit in hits)
            {
                var row = _rowOfHit[hit];
                hit.Highlights = new Dictionary<string, IEnumerable<string>>();
                foreach (var field in textFields.Where(f => searched.Contains(f.Name)))
                {
                    if (field.GetValue(row) is not string text)
                        continue;
                    var fragments = new Highlighter(new SimpleHTMLFormatter("<em>", "</em>"), new QueryScorer(Query, field.Name))
                        .GetBestFragments(Analyzer, field.Name, text, FragmentsPerField);
                    if (fragments.Length > 0)
                        hit.Highlights[field.Name] = fragments;
                }
            }
        }

        private static bool IsInteger(Type type) => Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type)
            is TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.Byte;
    }
}
