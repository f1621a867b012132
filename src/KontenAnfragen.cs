/*
 * Immutable records that carry login credentials, password changes with current and new values,
 * and confirmation flags; being records, they compare by value.
 */
using System;

namespace FenvaRix;

internal sealed record KontoAnmeldung(
    string Login,
    string Password);

internal sealed record KontoPasswortwechsel(
    string CurrentPassword,
    string NewPassword);

internal sealed record KontoAnlage(
    string Login,
    string Password,
    string CurrentPassword,
    bool Bestaetigung);

internal sealed record KindPasswortReset(
    Guid AccountId,
    string CurrentPassword,
    string NewPassword,
    bool Bestaetigung);

/// <summary>
/// Reply shape pairing a family id and CSRF token with the account list.
/// </summary>
internal sealed record KontenAntwort(
    Guid LocalFamilyId,
    string CsrfToken,
    KontoKontext[] Accounts);
