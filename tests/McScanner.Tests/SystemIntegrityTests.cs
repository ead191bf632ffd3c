using McScanner.Core.Analysis;
using McScanner.Signatures;

namespace McScanner.Tests;

public class SystemIntegrityTests
{
    private const string BcdEdit = """
        Windows Boot Loader
        -------------------
        identifier              {current}
        description             Windows 11
        testsigning             Yes
        nointegritychecks       No
        debug                   No
        hypervisorlaunchtype    Auto
        loadoptions             DDISABLE_INTEGRITY_CHECKS
        resumeobject            {9b1e4d2e-0000-0000-0000-000000000000}
        """;

    [Fact]
    public void Evaluate_TestSigningFromStartOptionsAndBcdedit_IsOneHighIssueWithBothReasons()
    {
        var state = new SystemIntegrityState
        {
            SystemStartOptions = " NOEXECUTE=OPTIN  TESTSIGNING",
            CodeIntegrityOptions = BootOptionsAnalyzer.CodeIntegrityEnabled,
            Bcd = BcdEditParser.Parse(BcdEdit),
        };

        var issues = BootOptionsAnalyzer.Evaluate(state);

        var test = Assert.Single(issues, i => i.Key == "testsigning");
        Assert.Equal(Severity.High, test.Severity);
        Assert.Equal("SystemStartOptions: TESTSIGNING; bcdedit: testsigning=Yes", test.Raw);
        // loadoptions DDISABLE_INTEGRITY_CHECKS counts although nointegritychecks=No
        Assert.Equal("bcdedit: loadoptions=DDISABLE_INTEGRITY_CHECKS", Assert.Single(issues, i => i.Key == "nointegritychecks").Raw);
        Assert.Equal(new[] { "testsigning", "nointegritychecks" }, issues.Select(i => i.Key));
        Assert.Contains("testsigning=Yes, nointegritychecks=No, debug=No, hypervisorlaunchtype=Auto", BootOptionsAnalyzer.Summarize(state));
    }

    [Fact]
    public void BcdEditParser_ReadsYesNoByElement_AndNothingFromEmptyOutput()
    {
        var bcd = BcdEditParser.Parse(BcdEdit.Replace("\n", "\r\n").Replace("debug                   No", "debug                   Evet"));
        Assert.True(bcd.HasData);
        Assert.True(bcd.TestSigning);
        Assert.False(bcd.NoIntegrityChecks);
        Assert.True(bcd.Debug);
        Assert.Equal("Auto", bcd.HypervisorLaunchType);
        Assert.True(bcd.LoadOptionsDisableIntegrity);

        var plain = BcdEditParser.Parse("identifier              {current}\n    continued {x}\nloadoptions             /noguiboot");
        Assert.True(plain.HasData);
        Assert.Null(plain.TestSigning);
        Assert.False(plain.LoadOptionsDisableIntegrity);
        Assert.False(BcdEditParser.Parse("").HasData);
    }

    [Fact]
    public void Evaluate_CodeIntegrityUacAndVirtualMachineRules()
    {
        // Nothing read: no issue at all ("no data" is not "found nothing wrong").
        Assert.Empty(BootOptionsAnalyzer.Evaluate(new SystemIntegrityState()));

        var state = new SystemIntegrityState
        {
            CodeIntegrityOptions = BootOptionsAnalyzer.CodeIntegrityTestSign | BootOptionsAnalyzer.CodeIntegrityDebugMode,
            EnableLua = 1,
            ConsentPromptBehaviorAdmin = 0,
            SecureBootEnabled = 0,
            Manufacturer = "innotek GmbH",
            Model = "VirtualBox",
        };
        var issues = BootOptionsAnalyzer.Evaluate(state).ToDictionary(i => i.Key);

        Assert.Equal("CodeIntegrityOptions=0x82 (TESTSIGN, DEBUGMODE)", issues["dse-disabled"].Raw);
        Assert.Equal(Severity.Medium, issues["kernel-debug"].Severity);
        Assert.Contains("VirtualBox", issues["virtual-machine"].Title);
        Assert.True(issues.ContainsKey("uac-silent"));
        Assert.True(issues.ContainsKey("secure-boot-off"));
        Assert.False(issues.ContainsKey("uac-disabled"));
        Assert.Equal("uac-disabled", Assert.Single(BootOptionsAnalyzer.Evaluate(new SystemIntegrityState { EnableLua = 0, ConsentPromptBehaviorAdmin = 0 })).Key);

        // Vendor names count only as whole words.
        Assert.Equal("KVM", BootOptionsAnalyzer.DetectVirtualMachine("Red Hat", "KVM", null, null));
        Assert.Null(BootOptionsAnalyzer.DetectVirtualMachine("SKVMTECH", "Xenon Board", null, null));
        Assert.Equal("Xen", BootOptionsAnalyzer.DetectVirtualMachine("xen", "HVM", null, null));
    }
}
