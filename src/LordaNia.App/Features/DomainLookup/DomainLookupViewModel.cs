using LordaNia.App.Common.Ipc;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.App.Features.DomainLookup
{
    public readonly record struct UrlValidationResult(bool IsValid, string? ErrorKey)
    {
        public static UrlValidationResult Valid { get; } = new(true, null);

        public static UrlValidationResult Invalid(string errorKey) => new(false, errorKey);
    }

    public sealed class DomainLookupViewModel
    {
        private const string FieldEmptyKey = "VALIDATION_FIELD_SHOULD_NOT_BE_EMPTY";
        private const string InvalidUrlKey = "VALIDATION_INVALID_URL";

        private readonly IUiCommandSender _commands;

        public DomainLookupViewModel(IUiCommandSender commands)
        {
            _commands = commands;
        }

        public Task<DomainLookupResult> LookupAsync(string url, CancellationToken ct = default) =>
            _commands.PerformDomainLookupAsync(url.Trim(), ct);

        public UrlValidationResult ValidateUrl(string url)
        {
            var trimmed = (url ?? string.Empty).Trim();

            if (trimmed.Length == 0)
                return UrlValidationResult.Invalid(FieldEmptyKey);

            if (trimmed.Any(char.IsWhiteSpace))
                return UrlValidationResult.Invalid(InvalidUrlKey);

            // An absolute URI with an empty host, such as a local file URI, is not accepted here
            // and falls through to the dot test.
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
                return UrlValidationResult.Valid;

            if (trimmed.Contains('.'))
                return UrlValidationResult.Valid;

            return UrlValidationResult.Invalid(InvalidUrlKey);
        }
    }
}
