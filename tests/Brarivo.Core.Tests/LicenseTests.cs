/*
 * Tests licence checking and the trial lifecycle. LicenseValidator must turn away serials that are
 * malformed or signed by a foreign key. LicenseService, built on a folder plus an optional clock,
 * starts a trial in an empty folder and reports Free once the recorded start is old enough. It
 * keeps its trial and notice state for later instances on the same folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brarivo.Core;

namespace Brarivo.Core.Tests;

public class LicenseTests
{
    /// <summary>
    /// The serial has the expected layout of prefix, Base64Url payload, a dot, then a Base64Url
    /// signature. It is signed with a newly generated P-256 key, so it parses but its signature
    /// cannot verify.
    /// </summary>
    static string Forged()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload("Brarivo", "Pro", "X-1", 1)); using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return "BRARIVO-" + LicenseValidator.Base64Url(json) + "." + LicenseValidator.Base64Url(key.SignData(json, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData("forged")]
    [InlineData("")]
    [InlineData("BRARIVO-abc")]
    [InlineData("BRARIVO-e30.e30")]
    public void ValidatorRefusesForgedAndMalformedSerials(string serial)
    {
        // InlineData needs constants, so the "forged" marker is swapped for a real forged serial
        // here. On refusal the payload must also come back null.
        Assert.False(LicenseValidator.TryValidate(serial == "forged" ? Forged() : serial, out var payload));
        Assert.Null(payload);
    }

    [Fact]
    public void AFreshFolderStartsATrialWithEveryFeature()
    {
        // An empty temp folder has no trial record, so the first service starts one. During the
        // trial every Feature value is available.
        var dir = Sample.TempDir(); var l = new LicenseService(dir, null);
        Assert.True(l.TrialStartedNow); Assert.False(l.TrialExpiredNoticePending);
        Assert.Equal(LicenseState.Trial, l.Features.State); Assert.True(l.Features.IsPro);
        Assert.All(Enum.GetValues<Feature>(), f => Assert.True(l.Features.IsAvailable(f)));
        var later = new LicenseService(dir, () => DateTimeOffset.UtcNow.AddDays(13));
        Assert.Equal((false, LicenseState.Trial), (later.TrialStartedNow, later.Features.State));
    }

    [Fact]
    public void AnAgedFolderIsFreeWithTheNoticePendingUntilDismissed()
    {
        // This instance records the trial start 15 days in the past, so the next one, on the real
        // clock, finds it expired.
        var dir = Sample.TempDir(); _ = new LicenseService(dir, () => DateTimeOffset.UtcNow.AddDays(-15));
        var l = new LicenseService(dir, null);
        Assert.Equal((LicenseState.Free, true), (l.Features.State, l.TrialExpiredNoticePending));
        l.DismissTrialExpiredNotice(); Assert.False(l.TrialExpiredNoticePending);
        var restarted = new LicenseService(dir, null);
        Assert.Equal((LicenseState.Free, false), (restarted.Features.State, restarted.TrialExpiredNoticePending));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ActivateRefusesForgedAndMalformedSerialsAndKeepsTheState(bool forged)
    {
        var dir = Sample.TempDir(); var l = new LicenseService(dir, null);
        // A refused activation must leave Trial both in memory and for a fresh instance reading
        // the folder.
        Assert.False(l.Activate(forged ? Forged() : "BRARIVO-not.a-key"));
        Assert.Equal(LicenseState.Trial, l.Features.State);
        Assert.Equal(LicenseState.Trial, new LicenseService(dir, null).Features.State);
    }

    [Fact]
    public void FreeAllowsPdfExportAndRefusesAProFeature()
    {
        var dir = Sample.TempDir(); var l = new LicenseService(dir, null); var w = Sample.Create();
        Assert.True(LicenseStatus.Evaluate(l.Features, w).AllowEdit);
        // SetState only changes this in-memory Features object. The new service on the same folder
        // below still reads Trial.
        l.Features.SetState(LicenseState.Free);
        Assert.True(l.Features.IsAvailable(Feature.PdfExport)); Assert.False(l.Features.IsAvailable(Feature.PowerPointExport));
        Assert.False(l.Features.IsPro); Assert.False(LicenseStatus.Evaluate(l.Features, w).AllowEdit);
        Assert.Equal(LicenseState.Trial, new LicenseService(dir, null).Features.State);
    }
}
