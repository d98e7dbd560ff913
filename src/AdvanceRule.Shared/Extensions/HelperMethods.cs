/*
 * Extension helpers shared across the service: they turn framework command and paged results into
 * BusinessResponse and merge their errors, scan assemblies to register service implementations in
 * dependency injection, normalize strings for search keywords and file names, and provide small
 * list, date, numeric and JSON utilities. Registration runs from RegisterCollection or
 * RegisterCollectionsAsScoped into a private scan that keeps non-open-generic, non-saga types
 * passing ServiceIsAssignableFromImplementation, then registers each under the type GetServiceType
 * picks. ToSearchKeywords chains TrimIfNotNull, RemoveMultipleUnderscore, SanitizeWhiteSpace and
 * EscapeSpecialCharacter in that order. No method keeps state between calls.
 */
using AdvanceRule.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SeliseBlocks.Genesis.Framework.Infrastructure;
using SeliseBlocks.Genesis.Framework.Worker.Saga;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AdvanceRule.Shared.Extensions;

public static class HelperMethods
{
    /// <summary>
    /// Copies each command error through AddErrorMessage, which sets Success false and status 500,
    /// then overwrites StatusCode with the command's numeric StatusCode cast to HttpStatusCode, so
    /// the final status always comes from the command even when errors were added.
    /// </summary>
    public static BusinessResponse ToBusinessResponse(this CommandResponse target)
    {
        var response = new BusinessResponse();
        foreach (var error in target.Errors.Errors)
        {
            response.AddErrorMessage(error.ErrorCode, error.ErrorMessage);
        }
        response.StatusCode = (HttpStatusCode)target.StatusCode;
        return response;
    }
    /// <summary>
    /// Same conversion as the non-generic overload; Data is left at its default.
    /// </summary>
    public static BusinessResponse<TData> ToBusinessResponse<TData>(this CommandResponse target)
    {
        var response = new BusinessResponse<TData>();
        foreach (var error in target.Errors.Errors)
        {
            response.AddErrorMessage(error.ErrorCode, error.ErrorMessage);
        }
        response.StatusCode = (HttpStatusCode)target.StatusCode;
        return response;
    }
    /// <summary>
    /// Maps each result through transformer and copies the paging fields unchanged; Success stays
    /// true and no errors are added, e.g. 3 results with TotalCount 45 give a Data list of 3 and
    /// TotalCount 45.
    /// </summary>
    public static BusinessResponse<List<TData>> ToBusinessResponse<TSource, TData>(this PaginatedQueryDataModel<TSource> pagedResponse,
        Func<TSource, TData> transformer)
    {
        return new BusinessResponse<List<TData>>
        {
            Data = pagedResponse.Results.Select(transformer).ToList(),
            TotalCount = pagedResponse.TotalCount,
            PageSize = pagedResponse.PageSize,
            PageNumber = pagedResponse.PageNumber,
            From = pagedResponse.From,
            To = pagedResponse.To,
            TotalPage = pagedResponse.TotalPage
        };
    }
    /// <summary>
    /// Copies errors only when the other response reports Success false; a failed response with no
    /// messages adds nothing. Returns target so calls can be chained.
    /// </summary>
    public static BusinessResponse ExtendErrorMessages(this BusinessResponse target, BusinessResponse response)
    {
        if (!response.Success)
        {
            foreach (var error in response.ErrorMessages)
            {
                target.AddErrorMessage(error.Key, error.Message);
            }

        }
        return target;
    }

    /// <summary>
    /// Same merge for a framework command, using IsSuccess to decide whether to copy Errors.Errors.
    /// </summary>
    public static BusinessResponse ExtendErrorMessages(this BusinessResponse target, CommandResponse response)
    {
        if (!response.IsSuccess())
        {
            foreach (var error in response.Errors.Errors)
            {
                target.AddErrorMessage(error.ErrorCode, error.ErrorMessage);
            }

        }

        return target;
    }

    /// <summary>
    /// Success needs all four: HTTP 200, numeric StatusCode 0, an empty ErrorMessages collection
    /// and a blank ExternalError; any one failing makes the command count as failed.
    /// </summary>
    public static bool IsSuccess(this CommandResponse commandResponse)
    {
        return commandResponse.HttpStatusCode == HttpStatusCode.OK &&
               commandResponse.StatusCode == 0 &&
               !commandResponse.ErrorMessages.Any() &&
               string.IsNullOrWhiteSpace(commandResponse.ExternalError);
    }

    /// <summary>
    /// Registers every matching implementation with scoped lifetime.
    /// </summary>
    public static void RegisterCollectionsAsScoped(this IServiceCollection services, Type openGenericServiceType,
        IEnumerable<Assembly> assemblies)
    {
        RegisterCollectionScoped(services, openGenericServiceType, assemblies);
    }
    /// <summary>
    /// Registers every matching implementation as a singleton.
    /// </summary>
    public static void RegisterCollection(this IServiceCollection services, Type openGenericServiceType,
        IEnumerable<Assembly> assemblies)
    {
        RegisterCollectionSingleTon(services, openGenericServiceType, assemblies);
    }

    /// <summary> 
    /// Checks if a type version is the generic variation of another.
    /// </summary>
    /// <param name="type">type to evaluate</param>
    /// <param name="otherType">type to use the comparison</param>
    /// <returns>bool flag representing if the evaluated type is a generic version of the other type</returns>
    private static bool IsVariantVersionOf(this Type type, Type otherType)
    {
        // True only when both are generic with the same definition and otherType is assignable to
        // type, e.g. IEnumerable<object> from IEnumerable<string> through covariance.
        return type.IsGenericType && otherType.IsGenericType &&
               type.GetGenericTypeDefinition() == otherType.GetGenericTypeDefinition() &&
               type.IsAssignableFrom(otherType);
    }

    /// <summary>
    /// Matches the exact type, a variant version, or a closed form whose generic definition is
    /// serviceType; the last clause is what lets IHandler&lt;Foo&gt; match an open IHandler&lt;&gt;
    /// service.
    /// </summary>
    private static bool IsGenericImplementationOf(Type type, Type serviceType)
        => type == serviceType || IsVariantVersionOf(serviceType, type) ||
           (type.IsGenericType && type.GetGenericTypeDefinition() == serviceType);

    /// <summary>
    /// A non-generic service uses plain assignability; an open generic service is looked for on the
    /// implementation itself, then its interfaces, then its base chain.
    /// </summary>
    private static bool ServiceIsAssignableFromImplementation(Type service, Type implementation)
    {
        if (!service.IsGenericType)
            return service.IsAssignableFrom(implementation);

        // Covers a service that is a generic class definition closed by the implementation itself,
        // e.g. List<int> against List<>.
        if (implementation.IsGenericType && implementation.GetGenericTypeDefinition() == service)
            return true;

        if (implementation.GetInterfaces().Any(type => IsGenericImplementationOf(type, service)))
            return true;

        // Check the base types, ignore object type bcs it is not allowed to derive from it.
        // In that case the entire hierarchy has been traversed and no match was found.
        for (var baseType = implementation.BaseType ?? (implementation != typeof(object) ? typeof(object) : null); baseType != null; baseType = baseType.BaseType)
        {
            // The loop starts at BaseType, or at object when BaseType is null (as for interfaces),
            // and ends after object, testing each base against the service.
            if (IsGenericImplementationOf(baseType, service))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The service type that the implementation is registered under: the service itself, or the closed form of the
    /// open generic service that the implementation, one of its interfaces or one of its base types is.
    /// </summary>
    private static Type GetServiceType(Type service, Type implementation)
    {
        if (!service.IsGenericType)
            return service;

        // Candidates are the interfaces first, then the type and its bases, so an interface match
        // wins. When the type implements the service twice, e.g. IHandler<A> and IHandler<B>, only
        // the first one GetInterfaces returns is used. First throws when nothing matches; the
        // callers only pass types that already passed ServiceIsAssignableFromImplementation, which
        // checks the same candidates.
        var candidates = implementation.GetInterfaces().ToList();
        for (var type = implementation; type != null; type = type.BaseType)
            candidates.Add(type);
        return candidates.First(type => IsGenericImplementationOf(type, service));
    }

    private static IEnumerable<Type> GetTypesFromAssembly(Assembly assembly)
    {
        // Lists every type the assembly defines, nested and non-public ones included; a type that
        // fails to load makes GetTypes throw.
        return assembly.GetTypes();
    }

    /// <summary>
    /// Excludes SagaBase and its subclasses from both registration scans.
    /// </summary>
    private static bool NotASaga(Type type)
        => !typeof(SagaBase).IsAssignableFrom(type);

    private static void RegisterCollectionScoped(this IServiceCollection services, Type openGenericServiceType,
        IEnumerable<Assembly> assemblies)
    {
        // Duplicate assemblies are removed and dynamic ones skipped before their types are read;
        // open generic definitions are dropped because they cannot be registered under a closed
        // service type. Each match adds a new descriptor, so with the standard container several
        // implementations of one service all resolve as an IEnumerable while a single resolve
        // returns the last one added.
        foreach (var implementationType in assemblies
                     .Distinct()
                     .Where(assembly => !assembly.IsDynamic)
                     .SelectMany(assembly => GetTypesFromAssembly(assembly)
                         .Select(type => new { assembly, type }))
                     .Where(candidate => !candidate.type.IsGenericTypeDefinition)
                     .Where(candidate => ServiceIsAssignableFromImplementation(openGenericServiceType, candidate.type) && NotASaga(candidate.type))
                     .Select(candidate => candidate.type))
        {
            // Example: class Foo : IHandler<Bar> scanned for IHandler<> is registered as
            // IHandler<Bar> mapped to Foo.
            services.AddScoped(GetServiceType(openGenericServiceType, implementationType), implementationType);
        }
    }
    private static void RegisterCollectionSingleTon(this IServiceCollection services, Type openGenericServiceType,
        IEnumerable<Assembly> assemblies)
    {
        // Same scan as the scoped variant, differing only in lifetime.
        foreach (var implementationType in assemblies
                     .Distinct()
                     .Where(assembly => !assembly.IsDynamic)
                     .SelectMany(assembly => GetTypesFromAssembly(assembly).Select(type => new { assembly, type }))
                     .Where(candidate => !candidate.type.IsGenericTypeDefinition)
                     .Where(candidate => ServiceIsAssignableFromImplementation(openGenericServiceType, candidate.type) && NotASaga(candidate.type))
                .Select(candidate => candidate.type))
        {
            services.AddSingleton(GetServiceType(openGenericServiceType, implementationType), implementationType);
        }
    }

    /// <summary>
    /// Deletes each character in the class, underscore included but not hyphen or dot; null becomes
    /// an empty string. Example: "C:\temp?" becomes "Ctemp".
    /// </summary>
    public static string RemoveSpecialCharacters(this string value)
    {
        var re = @"[~!@#$%^&*()_+{}:""?/|\\]";
        return Regex.Replace(value ?? "", re, string.Empty);
    }
    public static string SanitizeWhiteSpace(this string value, string with = " ")
    {
        // Each whitespace run becomes one copy of with, then the ends are trimmed; null becomes
        // "". Example: "  a \n b " gives " a b " then "a b". A non-space with is not trimmed away
        // at the ends.
        return TrimIfNotNull(new Regex(@"\s+", RegexOptions.Multiline).Replace(value ?? "", with));
    }

    public static string EscapeSpecialCharacter(this string value)
    {
        // Escapes regex metacharacters, e.g. "a.b" becomes "a\.b", so keywords can be placed in a
        // pattern as literal text.
        return Regex.Escape(value);
    }

    public static string RemoveMultipleUnderscore(this string value, string with = " ")
    {
        // Each underscore run becomes with, then ends are trimmed; "__a___b_" gives " a b " then
        // "a b".
        return new Regex(@"_+", RegexOptions.Multiline).Replace(value ?? "", with).Trim();
    }
    public static string TrimIfNotNull(this string value)
    {
        // Null and empty strings are returned unchanged.
        return !string.IsNullOrEmpty(value) ? value.Trim() : value;
    }

    public static IEnumerable<string> ToSearchKeywords(this string searchValue)
    {
        // Trace: "  foo__bar  foo.x " trims to "foo__bar  foo.x", underscores give "foo bar
        // foo.x", whitespace gives "foo bar foo.x", splitting gives foo, bar, foo.x, escaping
        // turns the last into "foo\.x", and Distinct keeps three. Null or blank input yields one
        // empty keyword.
        return RemoveMultipleUnderscore(TrimIfNotNull(searchValue), " ")
            .SanitizeWhiteSpace(" ")
            .Split(" ")
            .ToList()
            .Select(x => x.EscapeSpecialCharacter())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Deep copy through a Newtonsoft JSON round trip, so the copy holds only what the serializer
    /// writes and reads back; null returns null.
    /// </summary>
    public static T? Clone<T>([NotNullIfNotNull(nameof(value))] this T? value)
        where T : class
    {
        if (value == null) { return null; }
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }

    public static T? CreateCopy<T>(this T? value) where T : class
    {
        // Same as Clone, including returning null for null.
        return value?.Clone();
    }

    /// <summary>
    /// Inserts after index, clamped to the end: for [a, b], index 0 inserts at 1 and index 5
    /// inserts at 2; index -1 inserts at 0. The same list is modified and returned.
    /// </summary>
    public static List<T> InsertAfter<T>(this List<T> items, int index, T value)
    {
        var nextIndex = index + 1;
        var target = nextIndex > items.Count ? items.Count : nextIndex;
        items.Insert(target, value);
        return items;
    }

    /// <summary>
    /// Filters in place, keeping only items that filterList contains by default equality;
    /// duplicates in targetList survive if present in filterList. Either list being null throws
    /// ArgumentNullException.
    /// </summary>
    public static void RetainElements<T>(this List<T> targetList, List<T> filterList)
    {
        if (targetList == null || filterList == null)
            throw new ArgumentNullException(nameof(targetList));

        targetList.RemoveAll(item => !filterList.Contains(item));
    }

    public static PaginatedQueryDataModel<TData> CreatePaginatedDataModel<TData>(List<TData> items,
        int pageSize,
        int pageNumber,
        int totalCount)
    {
        // Example: totalCount 45, pageSize 10: page 3 gives TotalPage ceil(4.5) = 5, From 21, To
        // min(30, 45) = 30; page 5 gives From 41, To 45.
        return new PaginatedQueryDataModel<TData>
        {
            TotalPage = (int)Math.Ceiling(totalCount / (double)pageSize),
            TotalCount = totalCount,
            Results = items,
            PageNumber = pageNumber,
            PageSize = pageSize,
            From = pageNumber == 1 ? 1 : ((pageNumber - 1) * pageSize) + 1,
            To = Math.Min(pageNumber == 1 ? pageSize : pageNumber * pageSize, totalCount)
        };
    }

    public static void RegisterAllDerivedTypes<T>(this IServiceCollection services,
        Assembly[] assemblies,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        // Picks types whose direct BaseType is T or which implement T as an interface (inherited
        // interfaces included), and registers each under service T with the given lifetime,
        // Singleton by default. A class deriving from a subclass of T is not matched.
        foreach (var typeInfo in assemblies
            .SelectMany(a => a.DefinedTypes
                .Where(x => x.BaseType == typeof(T) || x.GetInterfaces().Contains(typeof(T)))))
        {
            services.Add(new ServiceDescriptor(typeof(T), typeInfo, lifetime));
        }
    }

    public static bool ConvertToBool(this int value)
    {
        // Only 1 maps to true; 0, 2 and negatives give false.
        return value == 1;
    }


    public static bool IsNumericString(string input)
    {
        // Tries int, double and decimal with the current culture, so "42", "3.5" and "1e5" pass;
        // null gives false.
        return int.TryParse(input, out _) || double.TryParse(input, out _) || decimal.TryParse(input, out _);
    }
    public static bool IsValidDate(int year, int month, int day)
    {
        // Builds yyyy-MM-dd text and parses it exactly, so impossible dates fail: (2023, 2, 29) is
        // false, (2024, 2, 29) is true. A year above 9999 formats to five digits and fails.
        string dateStr = $"{year:D4}-{month:D2}-{day:D2}";
        return DateTime.TryParseExact(
            dateStr,
            "yyyy-MM-dd",
            null,
            System.Globalization.DateTimeStyles.None,
            out _);
    }

    public static bool IsValidBooleanInput(string input, out string value)
    {
        // Valid inputs after trimming are "0", "1" and "". value is "true" only for "1" and
        // "false" for everything else, invalid input included, so callers must check the return
        // value first.
        input = input.Trim();
        bool result = input == "0" || input == "1" || input == "";
        value = input == "1" ? "true" : "false";
        return result;
    }

    public static string RemoveNewLines(this string? value)
    {
        // Removes every CR and LF, e.g. "a\r\nb\nc" becomes "abc"; null stays null.
        if (value == null)
            return null;

        return value.Replace("\r\n", "")
                    .Replace("\n", "")
                    .Replace("\r", "");
    }

    public static bool SequenceEqualWithoutOrder<T>(this IEnumerable<T> first, IEnumerable<T> second)
    {
        // Compares as multisets: both sides are grouped, sorted by key and compared as element and
        // count pairs, so [1, 2, 2] equals [2, 1, 2] but not [1, 2]. Elements must be sortable by
        // the default comparer.
        if (first == null || second == null)
            throw new ArgumentNullException($"{first} or {second} Sequences cannot be null.");

        return first
               .GroupBy(x => x)
               .OrderBy(g => g.Key)
               .Select(g => new { Element = g.Key, Count = g.Count() })
               .SequenceEqual(
                   second.GroupBy(x => x)
                         .OrderBy(g => g.Key)
                         .Select(g => new { Element = g.Key, Count = g.Count() })
               );
    }
    public static DateTime? ChangeYear(this DateTime? date, int newYear)
    {
        // February 29 moved to a non-leap year becomes February 28, e.g. 2024-02-29 to 2023 gives
        // 2023-02-28. Time parts down to milliseconds are kept, the result's Kind is Unspecified,
        // and null stays null.
        return date.HasValue
            ? new DateTime(
                newYear,
                date.Value.Month,
                date.Value.Month == 2 && date.Value.Day == 29 && !DateTime.IsLeapYear(newYear)
                    ? 28
                    : date.Value.Day,
                date.Value.Hour,
                date.Value.Minute,
                date.Value.Second,
                date.Value.Millisecond)
            : null;
    }

    public static string CleanForFileName(this string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        // Step 1: Keep only letters, numbers, and spaces
        var cleaned = Regex.Replace(input, @"[^a-zA-Z0-9 \n]", "");

        // Step 2: Remove new line characters
        cleaned = Regex.Replace(cleaned, @"[\r\n]+", "");

        // Step 3: Replace spaces with underscores
        cleaned = Regex.Replace(cleaned, @"\s+", "_");

        // Trace: "My Report (v2)\nFinal" keeps letters, digits, spaces and LF as "My Report
        // v2\nFinal", drops the LF to "My Report v2Final", then underscores and lowercasing give
        // "my_report_v2final".
        return cleaned.ToLower();
    }

    /// <summary>
    /// One pass calls predicate once per item and keeps the source order within each list.
    /// </summary>
    public static (List<T> Matched, List<T> Unmatched) Partition<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        var matched = new List<T>();
        var unmatched = new List<T>();

        foreach (var item in source)
        {
            if (predicate(item))
                matched.Add(item);
            else
                unmatched.Add(item);
        }

        return (matched, unmatched);
    }

    /// <summary>
    /// Generates an SHA-256 hash of the provided JSON string object.
    /// </summary>
    /// <param name="json">The JSON string representing the schema.</param>
    /// <returns>A string containing the SHA-256 hash of the JSON string.</returns>
    public static string GenerateJsonHash(string json)
    {
        // Serialize the JSON string to a normalized JSON string (to ignore whitespace)
        string normalizedJson = JsonConvert.SerializeObject(JToken.Parse(json), Formatting.None);

        // Reparsing without indentation drops insignificant whitespace but keeps property order,
        // so {"a":1,"b":2} and {"b":2,"a":1} hash differently; invalid JSON throws from
        // JToken.Parse.
        using (SHA256 sha256 = SHA256.Create())
        {
            // Convert the normalized JSON string to a byte array
            byte[] schemaBytes = Encoding.UTF8.GetBytes(normalizedJson);

            // Compute the hash of the byte array
            byte[] hashBytes = sha256.ComputeHash(schemaBytes);

            // Convert the hash byte array to a hexadecimal string
            StringBuilder hashStringBuilder = new StringBuilder(hashBytes.Length * 2);
            foreach (byte b in hashBytes)
            {
                // x2 gives two lowercase hex digits per byte, so the 32-byte digest becomes 64
                // characters.
                hashStringBuilder.Append(b.ToString("x2"));
            }

            return hashStringBuilder.ToString();
        }
    }

    /// <summary>
    /// Checks if two schema strings contain the same values by deep comparison.
    /// </summary>
    /// <param name="oldSpecJson">The old specification schema as a JSON string.</param>
    /// <param name="newSpecJson">The new specification schema as a JSON string.</param>
    /// <returns>True if the schemas are deep equal, otherwise false.</returns>
    public static bool IsJsonDeepEquals(string oldSpecJson, string newSpecJson)
    {
        // Unlike GenerateJsonHash, DeepEquals compares object properties by name regardless of
        // order, while array element order still matters; invalid JSON throws while parsing.
        var jsonObject1 = JToken.Parse(oldSpecJson);
        var jsonObject2 = JToken.Parse(newSpecJson);

        return JToken.DeepEquals(jsonObject1, jsonObject2);
    }

    public static bool IsBlankOrNull(this string value)
    {
        // True for null, empty and whitespace-only strings.
        value = value?.Trim();
        return value is null ||
            String.IsNullOrWhiteSpace(value) || String.IsNullOrEmpty(value);
    }
}
