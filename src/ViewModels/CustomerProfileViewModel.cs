using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;

namespace WindowsMonitor.Desktop.ViewModels;

/// <summary>
/// View model wrapper around <see cref="CustomerProfile"/> with test state.
/// </summary>
public partial class CustomerProfileViewModel : ObservableObject
{
    private readonly CustomerProfile _model;

    public CustomerProfileViewModel(CustomerProfile model)
    {
        // Fields are set directly so no change notifications or OnXChanged hooks fire during
        // construction. The customer list is shared with the model, not copied.
        _model = model;
        _name = model.Name;
        _apiKey = model.ApiKey;
        _isEnabled = model.IsEnabled;
        _lastTestedAt = model.LastTestedAt;
        _lastTestSuccess = model.LastTestSuccess;
        _authType = model.AuthType;
        _username = model.Username;
        _token = model.Token;
        _tokenExpiresAt = model.TokenExpiresAt;
        _customers = model.Customers;
    }

    public string Id => _model.Id;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _apiKey;

    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>True while a connection test runs for this profile.</summary>
    [ObservableProperty]
    private bool _isTesting;

    /// <summary>Human-readable result of the last connection test.</summary>
    [ObservableProperty]
    private string? _testResult;

    /// <summary>Result of the last connection test; null if never tested.</summary>
    [ObservableProperty]
    private bool? _lastTestSuccess;

    /// <summary>Time of the last connection test; null if never tested.</summary>
    [ObservableProperty]
    private DateTime? _lastTestedAt;

    /// <summary>How this profile authenticates.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialSummary), nameof(IsSignedIn))]
    private ProfileAuthType _authType;

    /// <summary>User the session token was issued for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialSummary))]
    private string? _username;

    /// <summary>The hub session token.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialSummary), nameof(IsSignedIn), nameof(Credential))]
    private string? _token;

    /// <summary>When the session token expires.</summary>
    [ObservableProperty]
    private DateTime? _tokenExpiresAt;

    /// <summary>Customers visible to the token.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CredentialSummary))]
    private List<string>? _customers;

    /// <summary>Whether a user token is held.</summary>
    public bool IsSignedIn =>
        AuthType == ProfileAuthType.User && !string.IsNullOrEmpty(Token);

    /// <summary>The secret of the profile as the model gives it.</summary>
    public string? Credential => ToModel().Credential;

    /// <summary>Masked form of the secret for read only display.</summary>
    public string CredentialSummary
    {
        get
        {
            // Any auth type other than User is shown as an API key.
            if (AuthType != ProfileAuthType.User)
            {
                if (string.IsNullOrEmpty(ApiKey))
                    return "API key (not set)";
                // Keys of eight characters or fewer are fully masked. A 12-character key
                // "abcd1234wxyz" shows as "API key abcd...wxyz".
                return ApiKey.Length <= 8
                    ? "API key ****"
                    : $"API key {ApiKey[..4]}...{ApiKey[^4..]}";
            }

            if (string.IsNullOrEmpty(Token))
                return $"User {Username}: not signed in";
            return $"User {Username}: " +
                   (Customers!.Count > 0 ? string.Join(", ", Customers) : "no customers");
        }
    }

    /// <summary>
    /// ApiKey carries no NotifyPropertyChangedFor, so this hook raises the two properties derived
    /// from it.
    /// </summary>
    partial void OnApiKeyChanged(string value)
    {
        OnPropertyChanged(nameof(CredentialSummary));
        OnPropertyChanged(nameof(Credential));
    }

    /// <summary>Applies a successful sign in.</summary>
    public void SetSignIn(string username, SignInResult result)
    {
        // Token is set last so the summary refresh it triggers already sees the new username and
        // customer list.
        Username = username;
        Customers = result.User.Customers.Select(c => c.Name).ToList();
        TokenExpiresAt = result.ExpiresAt;
        Token = result.Token;
    }

    /// <summary>Drops the session token.</summary>
    public void ClearSignIn()
    {
        // Username and Customers are kept, so the summary reads "User name: not signed in".
        Token = null;
        TokenExpiresAt = null;
    }

    /// <summary>
    /// Builds a new model on each call, which also happens on every read of Credential. Id and
    /// Color always come from the wrapped model.
    /// </summary>
    public CustomerProfile ToModel() => new()
    {
        Id = _model.Id,
        Name = Name,
        AuthType = AuthType,
        ApiKey = ApiKey,
        Username = Username,
        Token = Token,
        TokenExpiresAt = TokenExpiresAt,
        Customers = Customers,
        IsEnabled = IsEnabled,
        Color = _model.Color,
        LastTestedAt = LastTestedAt,
        LastTestSuccess = LastTestSuccess
    };
}
