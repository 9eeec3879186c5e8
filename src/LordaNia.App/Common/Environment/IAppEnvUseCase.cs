/*
 * Exposes read-only environment values: policy, terms, FAQ and website URIs, a contact email and a
 * device identifier.
 */
using System;

namespace LordaNia.App.Common.Environment;

public interface IAppEnvUseCase
{
    Uri PrivacyPolicyUrl { get; }
    Uri TermsOfServiceUrl { get; }
    Uri FaqUrl { get; }
    Uri WebsiteUrl { get; }
    string ContactEmail { get; }
    string DeviceId { get; }
}
