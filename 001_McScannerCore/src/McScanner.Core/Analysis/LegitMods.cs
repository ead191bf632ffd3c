namespace McScanner.Core.Analysis;

/// <summary>
/// Whitelist of well-known, reputable Minecraft mods, loaders, libraries and
/// launchers. Mod ids are compared normalised (lower-case, with '_' and ' '
/// converted to '-').
/// </summary>
public static class LegitMods
{
    /// <summary>Well-known loaders, library mods and widely-shipped utility / content mods.
    /// A match classifies the id as <see cref="ModLegitimacy.Legit"/>.</summary>
    private static readonly HashSet<string> KnownIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "minecraft", "java", "forge", "fml", "mcp", "neoforge",
        "fabricloader", "fabric", "fabric-api", "fabric-api-base",
        "quilt-loader", "quilt-base", "quilted-fabric-api", "qsl",
        "optifine", "optifabric", "liteloader",
        "mixinextras", "mixinbootstrap", "mixinbooter",

        // Compatibility layers, launcher clients and common library mods.
        "connectormod", "sinytra-connector",
        "lunar", "badlion", "labymod", "feather", "5zig", "the5zigmod",
        "essential", "essential-container", "essential-loader", "elementa", "vigilance",
        "universalcraft", "oneconfig", "architectury", "cloth-config", "cloth-config2",
        "modmenu", "yet-another-config-lib-v3", "yet-another-config-lib", "yacl",
        "midnightlib", "owo", "owo-lib", "cardinal-components", "cardinal-components-base",
        "geckolib", "geckolib3", "azurelib", "kotlinforforge", "fabric-language-kotlin", "bookshelf",
        "curios", "trinkets", "patchouli", "balm", "puzzleslib", "forgeconfigapiport",
        "creativecore", "collective", "placebo", "citadel", "malilib", "libipn", "fabricskyboxes",
        "indium", "satin", "completeconfig", "spruceui", "libgui", "libjf", "resourcefullib",
        "resourcefulconfig", "framework", "supermartijn642corelib", "supermartijn642configlib",
        "terrablender", "selene", "flywheel", "registrate",
        "codechickenlib", "mantle", "baubles", "autoreglib", "cofhcore", "cofh-core", "mcjtylib",
        // Language runtime shim mods and further library mods.
        "kotlin", "fabric-kotlin", "iceberg", "prism",
        "konkrete", "fancymenu", "searchables", "attributefix",
        "caelus", "pehkui", "playeranimator", "player-animator",

        "forgified-fabric-api",
        // Widely-shipped performance, visual and utility mods.
        "sodium", "lithium", "phosphor", "starlight", "iris", "canvas", "ferritecore",
        "lazydfu", "entityculling", "c2me", "immediatelyfast", "modernfix", "memoryleakfix",
        "smoothboot", "dashloader", "enhancedblockentities", "cull-leaves", "cullleaves",
        "moreculling", "dynamic-fps", "dynamicfps", "betterfps", "foamfix", "vanillafix",
        "rubidium", "embeddium", "oculus", "magnesium", "nvidium", "sodium-extra", "sodiumextra",
        "reeses-sodium-options", "fastload", "ksyxis", "debugify", "exordium", "noisium",
        "badoptimizations", "threadtweak", "fastquit", "saturn", "clumps", "spark", "observable",
        "ai-improvements", "aiimprovements", "performant", "radium", "hydrogen",
        "better-biome-blend", "betterbiomeblend", "lambdynlights", "ryoamiclights",
        "alternate-current", "servercore", "vmp", "entity-culling", "fpsreducer", "betterfpsdist",
        "smoothchunk", "chunksending", "connectivity", "continuity", "citresewn", "cit-resewn",
        "entitytexturefeatures", "entity-texture-features", "entity-model-features",
        "animatica", "capes", "notenoughanimations", "skinlayers3d", "3dskinlayers",
        "firstperson", "firstpersonmod", "waveycapes",
        "zoomify", "okzoomer", "ok-zoomer", "logical-zoom", "wi-zoom", "mo-glass",
        "betterthirdperson", "visuality", "effective", "illuminations", "falling-leaves",
        "fallingleaves", "particular", "physicsmod", "physics-mod", "blur", "dark-loading-screen",
        "eating-animation", "itemphysic", "itemphysiclite", "betterfoliage", "dynamiclights",
        "shouldersurfing", "cameraoverhaul", "borderlessmining", "borderless-mining",
        "customskinloader", "ears", "figura", "cosmetica", "minecraftcapes", "cem", "optigui",
        "puzzle", "colormatic", "lambdabettergrass", "fabrishot", "oldanimations",
        "overflowanimations", "betterhurtcam", "itlt", "damagetint",
        "jei", "roughlyenoughitems", "rei", "emi", "appleskin", "jade", "waila", "hwyla", "wthit",
        "theoneprobe", "inventoryhud", "inventoryprofilesnext", "mousetweaks", "mousewheelie",
        "mouse-wheelie", "controlling", "betterf3", "shulkerboxtooltip", "betterpingdisplay",
        "chat-heads", "nochatreports", "no-chat-reports", "advancementinfo",
        // HUD / info-overlay and quality-of-life mods.
        "amecs", "amecsapi", "bettermounthud",
        "detailab", "dynamicsurroundings", "presencefootsteps", "soundphysics",
        "sound-physics-remastered", "ambientsounds", "extrasounds", "voicechat", "plasmovoice",
        "plasmo-voice", "replaymod", "bobby", "worldeditcui", "worldedit",
        "skyblockaddons", "notenoughupdates", "skytils", "patcher", "dungeonsguide",
        "hytils", "hytilsreborn", "levelhead", "autogg", "mousedelayfix", "armorhud",
        "statuseffecttimer", "betterstats", "authme", "reauth",
        "inventorysorter", "invtweaks", "ironchest", "controllable", "carpet",
        "tooltipfix", "equipmentcompare", "legendarytooltips", "advancementplaques",
        // Popular modded content mods.
        "create", "biomesoplenty", "twilightforest", "botania", "mekanism", "thermal",
        "appliedenergistics2", "ae2", "tconstruct", "immersiveengineering", "farmersdelight",
        "supplementaries", "quark", "alexsmobs", "waystones", "storagedrawers",
        "refinedstorage", "computercraft", "cc-tweaked", "ironfurnaces", "biomesyougo", "byg",
        "terralith", "tectonic", "ad-astra", "origins", "betterend", "betternether", "bclib",
        "aether", "chisel", "chiselsandbits", "enderio", "thaumcraft", "ic2", "buildcraft",
        "galacticraft", "pixelmon", "decocraft", "bibliocraft", "pamhc2foodcore",
        "serene-seasons", "sereneseasons", "toughasnails"
    };

    /// <summary>Mods that are clean but offer player-configurable features (maps,
    /// schematics, freecam, HUD helpers, …). A match classifies the id as
    /// <see cref="ModLegitimacy.LegitNotable"/> rather than <see cref="ModLegitimacy.Legit"/>.</summary>
    private static readonly HashSet<string> NotableIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "litematica", "litematica-printer", "tweakeroo", "tweakermore", "minihud", "itemscroller",
        "freecam", "xaerominimap", "xaeroworldmap", "xaerominimapfair", "xaerobetterpvp",
        "xaerobetterpvpfair", "voxelmap", "journeymap", "viafabric", "viafabricplus",
        "viaforge", "viarewind", "chattriggers", "schematica", "worlddownloader", "wdl",
        "betterpvp", "togglesneak", "togglesprint", "togglesneaksprint", "macros", "macrokey",
        "healthindicators", "torohealth", "neat", "damageindicatorsmod", "seedcracker",
        "seedcrackerx", "replay-mod-freecam", "camerautils",
        "minimap", "mapwriter", "reis-minimap", "zansminimap", "antighost", "itemswapper"
    };

    /// <summary>Id prefixes of mod families classified as <see cref="ModLegitimacy.LegitNotable"/>.</summary>
    private static readonly string[] NotableIdPrefixes =
    {
        "xaero", "litematica", "viafabric", "viaforge", "journeymap", "voxelmap"
    };

    private static readonly string[] KnownIdPrefixes =
    {
        "fabric-", "quilt-", "quilted-", "cardinal-components-", "cloth-", "architectury-",
        "geckolib", "forgeconfigapiport", "mixin", "kotlin", "essential-", "oneconfig-",
        "sodium-", "lithium-", "iris-", "create-", "mekanism", "thermal-", "terraform-",
        // Build-system / library prefixes.
        "porting-lib", "reach-entity-attributes", "step-height-entity-attribute",
        "team-reborn-", "libblockattributes", "com-", "org-", "io-", "net-fabricmc"
    };

    /// <summary>
    /// Tight list of well-known modding / mod-support mod jar filename prefixes. Used
    /// by <see cref="IsKnownFileName"/> to recognise clean jars by their file name.
    /// Entries describe a single mod / a recognised mod family.
    /// </summary>
    private static readonly string[] KnownFileNamePrefixes =
    {
        "optifine", "preview_optifine", "optifabric",
        "forge", "neoforge", "fabric-api", "fabric-loader", "fabric-language-kotlin",
        "fabric-installer", "quilt-loader", "quilted-fabric-api", "qfapi", "liteloader",
        "kotlin-stdlib", "kotlinx",
        "kotlinforforge",
        "mixin", "mixinbootstrap", "mixinextras", "mixinbooter",
        "codechickenlib", "codechickencore", "notenoughitems", "forgemultipart", "mantle", "baubles",
        "sodium", "lithium", "phosphor", "starlight", "iris", "indium",
        "lunar", "badlion", "labymod", "essential",
        "modmenu", "cloth-config", "cloth_config", "architectury", "jei", "rei",
        "roughlyenoughitems", "emi", "xaeros", "xaero", "voxelmap", "journeymap",
        "replaymod", "litematica", "malilib", "tweakeroo", "minihud", "itemscroller",
        "worldedit", "viafabric", "viafabricplus", "viaforge", "viaversion", "viabackwards", "viarewind",
        "geckolib", "appleskin", "jade", "wthit", "ferritecore", "lazydfu", "entityculling",
        "immediatelyfast", "modernfix", "embeddium", "rubidium", "oculus",
        "continuity", "citresewn", "zoomify", "okzoomer", "skinlayers3d", "notenoughanimations",
        "yet_another_config_lib", "yetanotherconfiglib", "yacl", "voicechat",
        "plasmovoice", "sound-physics-remastered", "bobby", "mousetweaks", "controlling",
        "inventoryprofilesnext", "libipn", "authlib", "authlib-injector", "legacyjavafixer", "patcher",
        "skytils", "notenoughupdates", "skyblockaddons", "hytils", "oneconfig",
        "customskinloader", "betterfps", "foamfix", "vanillafix", "placebo", "bookshelf",
        "curios", "trinkets", "patchouli", "balm", "create", "flywheel", "registrate",
        "terrablender", "citadel", "collective", "puzzleslib", "forgeconfigapiport",
        "owo-lib", "cardinal-components", "midnightlib", "spark", "carpet", "fabric-carpet",
        "c2me", "nvidium", "sodium-extra", "reeses-sodium-options", "reeses_sodium_options",
        "lambdynamiclights", "entity_texture_features", "entity_model_features", "entitytexturefeatures", "animatica",
        "capes", "waveycapes", "firstperson", "betterf3", "shulkerboxtooltip", "nochatreports", "chat_heads",
        "dynamic-fps", "dynamic_fps", "debugify", "memoryleakfix", "smoothboot", "fastload",
        "moreculling", "cull-leaves", "enhancedblockentities",
        "mouse-wheelie", "presence-footsteps", "presencefootsteps", "ambientsounds", "creativecore", "itemphysic", "physics-mod", "figura",
        "freecam", "wi-zoom", "wi_zoom", "mo-glass", "logical_zoom", "logical-zoom"
    };

    /// <summary>
    /// Slash-separated class-path prefixes of known-benign mod packages that are
    /// never treated as cheat payloads.
    /// </summary>
    private static readonly string[] BenignClassPathPrefixes =
    {
        "net/wurstclient/zoom/", "net/wurstclient/glass/"
    };

    /// <summary>
    /// Package roots of well-known COMMON libraries/runtimes that frequently show
    /// up loose, embedded, or shaded inside legitimate mod jars. Class-path
    /// findings whose name falls under one of these prefixes are far more likely
    /// to be a bundled library than a cheat payload.
    /// </summary>
    private static readonly string[] KnownLibraryGroups =
    {
        "net/minecraft/", "com/mojang/", "org/lwjgl/", "org/lwjglx/",
        "net/minecraftforge/", "net/neoforged/", "net/fabricmc/", "net/legacyfabric/", "org/quiltmc/", "org/ow2/",
        "com/google/", "io/netty/", "org/apache/", "it/unimi/",
        "commons-io/", "commons-codec/", "commons-logging/",
        "commons-lang/", "commons-cli/", "commons-collections/", "org/slf4j/", "ch/qos/",
        "com/ibm/", "net/java/", "net/sf/", "org/jline/",
        "org/spongepowered/", "cpw/mods/", "de/oceanlabs/", "optifine/", "com/github/oshi/",
        "oshi-project/", "com/paulscode/", "org/joml/", "org/checkerframework/", "org/jetbrains/",
        "org/scala-lang/", "org/scala-lang.modules/", "com/typesafe/", "org/antlr/",
        "org/codehaus/", "org/bouncycastle/", "tv/twitch/", "com/electronwill/", "net/jodah/",
        "org/openjdk/", "lzma/", "java3d/", "org/tukaani/", "net/minecrell/", "net/kyori/",
        "org/yaml/", "org/json/", "com/github/jponge/", "com/github/stephenc/", "org/jcraft/",
        "com/jcraft/", "org/hamcrest/", "junit/", "ca/weblite/", "com/nothome/", "org/lz4/", "at/yawk/",
        "org/jspecify/", "org/objenesis/", "com/fasterxml/", "com/squareup/", "org/xerial/",
        "net/md-5/", "net/md_5/", "com/machinezoo/", "com/microsoft/", "com/nimbusds/",
        "net/minidev/", "org/glassfish/", "org/eclipse/", "javax/", "jakarta/",
        "io/github/zekerzhayard/", "org/prismlauncher/", "org/multimc/", "org/polymc/",
        "com/moonsworth/", "net/badlion/", "org/tlauncher/", "ru/tlauncher/", "by/gdev/",
        "net/labymod/", "org/mcphackers/", "com/cleanroommc/", "zone/rong/", "moe/yushi/",
        "com/replaymod/", "trove/", "gnu/trove/", "org/luaj/", "org/ini4j/", "argo/", "net/sourceforge/",
        "org/jdom/", "ibxm/", "org/kohsuke/", "org/fusesource/", "org/jboss/", "io/sentry/", "com/sun/",
        "de/javagl/", "com/github/ben-manes/", "org/sonatype/", "com/mumfrey/", "net/optifine/",
        "org/ow2/asm/", "com/llamalad7/", "io/github/llamalad7/", "net/digitalingot/",
        "gg/essential/", "org/polyfrost/", "cc/polyfrost/", "dev/architectury/", "me/shedaniel/",
        "com/terraformersmc/", "net/java/dev/", "org/graalvm/", "com/github/glitchfiend/",
        "net/jpountz/", "org/apiguardian/", "org/junit/", "org/opentest4j/", "io/github/juuxel/",
        "net/sourceforge/argparse4j/", "org/apache/logging/", "com/viaversion/",
        "de/florianmichael/", "net/raphimc/", "net/lenni0451/", "org/cloudburstmc/",
        "com/github/oshi/", "blue/endless/", "org/lwjgl/lwjgl/", "net/hycrafthd/",
        "com/github/minecraftforge/", "org/mozilla/", "org/tinylog/", "com/github/zafarkhaja/",
        "org/zeroturnaround/", "dev/onvoid/"
    };

    /// <summary>
    /// Mod-id → Java-package pairings for mods whose id is coincidence-prone. The id
    /// only counts as legitimate when the jar also ships one of the paired packages,
    /// so an id collision alone (e.g. a forged wi-zoom with no net/wurstclient/zoom
    /// package) is not enough.
    /// </summary>
    private static readonly (string ModId, string[] Packages)[] AmbiguousLegit =
    {
        ("krypton", new[] { "me/steinborn/krypton" }),
        ("moonlight", new[] { "net/mehvahdjukaar/moonlight", "net/mehvahdjukaar/selene" }),
        ("wi-zoom", new[] { "net/wurstclient/zoom" }),
        ("mo-glass", new[] { "net/wurstclient/glass" }),
        ("flux", new[] { "sonar/fluxnetworks" }),
        ("fluxnetworks", new[] { "sonar/fluxnetworks" }),
        ("astralsorcery", new[] { "hellfirepvp/astralsorcery" }),
        ("impactor", new[] { "net/impactdev/impactor" })
    };

    /// <summary>
    /// Normalise a candidate mod id for whitelist comparison.
    /// </summary>
    public static string NormalizeId(string id) =>
        (id ?? "").Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');

    /// <summary>
    /// Returns <see cref="ModLegitimacy.Legit"/> when the supplied id matches a known reputable mod or
    /// loader id, <see cref="ModLegitimacy.LegitNotable"/> for the user-configurable set
    /// (xaero / litematica / viaversion / etc. — see <see cref="NotableIds"/>), and
    /// <see cref="ModLegitimacy.Unknown"/> otherwise.
    /// </summary>
    public static ModLegitimacy ClassifyId(string? modId)
    {
        var normalized = NormalizeId(modId);
        if (normalized.Length == 0) return ModLegitimacy.Unknown;

        // Exact match on LegitNotable set wins first — never downgraded by a prefix match.
        if (NotableIds.Contains(normalized)) return ModLegitimacy.LegitNotable;
        foreach (var prefix in NotableIdPrefixes)
            if (normalized.StartsWith(prefix, StringComparison.Ordinal)) return ModLegitimacy.LegitNotable;

        if (KnownIds.Contains(normalized)) return ModLegitimacy.Legit;
        foreach (var prefix in KnownIdPrefixes)
            if (normalized.StartsWith(prefix, StringComparison.Ordinal)) return ModLegitimacy.Legit;

        return ModLegitimacy.Unknown;
    }

    /// <summary>
    /// Strongest legitimacy across every id declared in a jar and its filename. The
    /// filename participates so a renamed clean jar (e.g. <c>forge.jar</c>) still
    /// reads clean even when its manifest is missing. An id of <see cref="AmbiguousLegit"/>
    /// counts only when <paramref name="hasPackage"/> finds one of its paired packages; one
    /// without them is ignored and the filename no longer vouches for the jar.
    /// </summary>
    public static ModLegitimacy Classify(IEnumerable<string>? modIds, string? fileName, Func<string, bool>? hasPackage = null)
    {
        var best = ModLegitimacy.Unknown;
        var unpaired = false;
        if (modIds is not null)
        {
            foreach (var id in modIds)
            {
                if (AmbiguousLegit.Any(a => a.ModId == NormalizeId(id)) && !IsAmbiguousLegit(id, hasPackage ?? (_ => false)))
                {
                    unpaired = true;
                    continue;
                }
                var status = ClassifyId(id);
                if (status == ModLegitimacy.LegitNotable) return ModLegitimacy.LegitNotable; // strongest — short-circuit
                if (status == ModLegitimacy.Legit) best = ModLegitimacy.Legit;
            }
        }

        if (best == ModLegitimacy.Unknown && !unpaired && IsKnownFileName(fileName)) best = ModLegitimacy.Legit;
        return best;
    }

    /// <summary>
    /// Matches a jar filename against <see cref="KnownFileNamePrefixes"/> with a
    /// word-boundary continuation rule: the prefix must be at the start and
    /// followed by a non-letter (digit, space, dot, dash, underscore, end-of-name).
    /// This stops fake files like <c>forgery.jar</c>, <c>fabricloaderpatch.jar</c>,
    /// or <c>geckoloader.jar</c> from inheriting <see cref="ModLegitimacy.Legit"/>.
    /// Also strips one leading bracketed token (e.g. <c>[lunar-cache]</c>) before the
    /// filename body, so a renamed clean jar still matches when a bundler prepends a token.
    /// </summary>
    public static bool IsKnownFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        var lower = fileName.Trim().ToLowerInvariant();
        if (lower.StartsWith('['))
        {
            int close = lower.IndexOf(']');
            if (close > 0) lower = lower[(close + 1)..].TrimStart();
        }
        foreach (var prefix in KnownFileNamePrefixes)
        {
            if (!lower.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (lower.Length == prefix.Length || !char.IsLetter(lower[prefix.Length])) return true;
        }
        return false;
    }

    /// <summary>
    /// True when the relative path lives under any of <see cref="KnownLibraryGroups"/>.
    /// Path is matched case-insensitively after forward-slashing the separator so
    /// both Windows-style and Unix-style archives resolve the same way.
    /// </summary>
    public static bool IsKnownLibraryPath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return false;
        var normalized = relativePath.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        foreach (var group in KnownLibraryGroups)
        {
            if (normalized.StartsWith(group, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>True when a class-entry name lives under one of
    /// <see cref="BenignClassPathPrefixes"/> (currently <c>net/wurstclient/zoom/</c> and
    /// <c>net/wurstclient/glass/</c>). Matched case-sensitively.</summary>
    public static bool IsBenignClassPath(string? entryName)
    {
        if (string.IsNullOrEmpty(entryName)) return false;
        foreach (var prefix in BenignClassPathPrefixes)
            if (entryName.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// True when an ambiguous mod id's paired Java package is present.
    /// <paramref name="hasPackage"/> is given each paired package prefix and reports
    /// whether the jar ships one at-or-under it. The id and package must co-occur.
    /// </summary>
    public static bool IsAmbiguousLegit(string? modId, Func<string, bool> hasPackage)
    {
        var normalized = NormalizeId(modId);
        foreach (var (id, packages) in AmbiguousLegit)
        {
            if (!string.Equals(normalized, id, StringComparison.Ordinal)) continue;
            foreach (var package in packages)
                if (hasPackage(package)) return true;
        }
        return false;
    }

    /// <summary>
    /// Loader / client tokens that mark a version id as a PATCHED version rather
    /// than pristine vanilla (e.g. <c>"forge"</c>, <c>"fabric"</c>, <c>"optifine"</c>
    /// in <c>version.json["id"]</c>), which Mojang vanilla never contains.
    /// All comparisons are case-insensitive.
    /// </summary>
    private static readonly string[] PatchedVersionMarkers =
    {
        "forge", "fabric", "optifine", "quilt", "liteloader", "neoforge",
        "lunar", "badlion", "labymod", "feather", "cleanroom",
        "legacyfabric", "ornithe", "babric", "rift"
    };

    /// <summary>Prefixes (trailing-dot) that match shipped tweaker classes belonging
    /// to a well-known mod or loader.</summary>
    private static readonly string[] KnownTweakClassPrefixes =
    {
        "net.minecraftforge.", "cpw.mods.fml.", "cpw.mods.",
        "optifine.", "net.optifine.",
        "com.mumfrey.liteloader.",
        "org.spongepowered.asm.launch.",
        "net.minecraft.launchwrapper.",
        "com.moonsworth.", "net.badlion.", "net.labymod.", "net.digitalingot.", "gg.essential.",
        "cc.polyfrost.", "org.polyfrost.", "club.sk1er.",
        "io.github.zekerzhayard.", "com.replaymod.",
        "customskinloader.",
        "net.legacyfabric.", "net.fabricmc.", "net.minecraft.",
        "com.cleanroommc.", "zone.rong.", "top.outlands.", "org.dimdev.",
        "net.hypixel.", "cc.hyperium.", "me.semx11.autotip.", "com.github.lunatrius.",
        "fr.catcore.", "org.mcphackers."
    };

    /// <summary>Manifest Main-Class allowlist. Covers the major loader launchers, launcher
    /// clients and the well-known modding support tools.</summary>
    private static readonly string[] KnownMainClassPrefixes =
    {
        // Vanilla / loader launchers
        "net.minecraft.", "cpw.mods.", "net.fabricmc.", "org.quiltmc.",
        "net.minecraftforge.", "net.neoforged.",
        // Installer / launchers / runner shims
        "io.github.zekerzhayard.", "org.prismlauncher.", "org.multimc.", "org.polymc.",
        "com.mojang.", "com.moonsworth.", "net.badlion.", "net.labymod.", "org.spongepowered.",
        // Known mod support tools
        "optifine.", "net.optifine.", "com.mumfrey.", "net.digitalingot.", "gg.essential.",
        "org.polyfrost.", "cc.polyfrost.", "net.legacyfabric.",
        // Launcher clients and mod-distribution tools.
        "org.tlauncher.", "ru.turikhay.", "by.gdev.",
        "com.cleanroommc.", "top.outlands.",
        "org.mcphackers.", "net.ornithemc.", "org.bookmc.", "fr.catcore.", "com.atlauncher.",
        "org.jackhuang.", "net.kdt.", "com.skcraft.", "net.technicpack.", "com.gdlauncher.",
        "dev.onvoid."
    };

    /// <summary>Allowlist for <c>Premain-Class</c> / <c>Launcher-Agent-Class</c> attributes —
    /// also trusts third-party coroutine-debug, coverage and profiling agents.</summary>
    private static readonly string[] KnownAgentClassPrefixes =
    {
        "kotlinx.coroutines.", "lombok.", "org.jacoco.", "net.bytebuddy.", "org.mockito.",
        "org.aspectj.", "com.intellij.", "org.jetbrains.", "io.opentelemetry.",
        "com.newrelic.", "org.springframework.", "org.hotswap.", "one.profiler.",
        "com.zeroturnaround.", "org.zeroturnaround.", "org.eclipse.", "datadog.",
        "co.elastic.", "org.glowroot.", "com.sun.", "sun.", "jdk.", "org.openjdk.",
        // Mod / loader launchers that register a Launcher-Agent-Class
        "net.minecraftforge.", "net.neoforged.", "org.spongepowered.", "net.fabricmc.", "org.quiltmc.",
        "cpw.mods.", "com.llamalad7.", "moe.yushi.authlibinjector.",
        "org.prismlauncher.", "org.multimc.",
        "com.moonsworth.", "net.badlion.", "net.labymod.", "gg.essential.",
        "org.polyfrost.", "cc.polyfrost.", "net.lenni0451.", "org.apache.", "org.jboss.",
        "com.google.", "io.micrometer.", "org.objectweb.", "org.pitest.", "mockit.",
        "com.github.benmanes.", "org.graalvm.", "com.oracle.", "io.sentry.", "org.gradle.", "worker.org.gradle.",
        "org.codehaus.", "org.javassist.", "javassist.", "me.lucko.spark.",
        // Launcher / modpack infrastructure
        "com.cleanroommc.", "top.outlands.", "net.digitalingot.", "org.mcphackers."
    };

    /// <summary>Well-known third-party native library filename fragments. Matched
    /// case-insensitively against the native's filename only (not full path).</summary>
    private static readonly string[] KnownNativeFragments =
    {
        "lwjgl", "jinput", "openal", "glfw", "jemalloc", "stb", "discord", "opus", "rnnoise",
        "speex", "lame", "jna", "jnidispatch", "sqlite", "netty", "tcnative", "zstd", "lz4",
        "snappy", "jansi", "oshi", "imgui", "fmod", "freetype", "harfbuzz", "bass", "webp",
        "ffmpeg", "avcodec", "avutil", "avformat", "swscale", "swresample", "jcef", "libcef",
        "chrome_elf", "steam_api", "voicechat", "tinyfd", "nfd", "assimp", "bgfx",
        "meshoptimizer", "shaderc", "spvc", "vma", "xxhash", "yoga", "rpmalloc", "lmdb",
        "nanovg", "nuklear", "par", "remotery", "sse", "tootle", "glew", "d3dcompiler",
        "vulkan", "epoll", "kqueue", "conscrypt", "brotli", "jpountz", "argon2", "sodium",
        "libsodium", "jnativehook", "jlayer", "text2speech", "sapiwrapper", "narrator",
        "blaze3d", "icu", "skia", "jogl", "gluegen", "nativewindow", "newt", "physx", "bullet",
        "ode4j", "mcef", "vlc", "gstreamer", "natives"
    };

    /// <summary>True when the supplied tweak class belongs to a known mod or loader.</summary>
    public static bool IsKnownTweakClass(string tweakClass) => StartsWithAny(tweakClass, KnownTweakClassPrefixes);

    /// <summary>True when the supplied Main-Class value is from a known launcher / loader / tool.</summary>
    public static bool IsKnownMainClass(string mainClass) => StartsWithAny(mainClass, KnownMainClassPrefixes);

    /// <summary>Same as <see cref="IsKnownMainClass"/> but against
    /// <see cref="KnownAgentClassPrefixes"/>, which also trusts third-party
    /// coroutine-debug, coverage, and profiling agents.</summary>
    public static bool IsKnownAgentClass(string agentClass) => StartsWithAny(agentClass, KnownAgentClassPrefixes);

    /// <summary>True when the native library's filename shape matches a known third-party
    /// runtime (LWJGL, OpenAL, JInput, GLFW, jemalloc, etc.). Case-insensitive. A fragment of three
    /// letters or fewer counts only where a name part starts (after a non-letter or "lib").</summary>
    public static bool IsKnownNativeName(string entryName)
    {
        if (string.IsNullOrEmpty(entryName)) return false;
        var slash = entryName.LastIndexOf('/');
        var filename = (slash >= 0 ? entryName[(slash + 1)..] : entryName).ToLowerInvariant();
        foreach (var fragment in KnownNativeFragments)
        {
            for (int at = filename.IndexOf(fragment, StringComparison.Ordinal); at >= 0; at = filename.IndexOf(fragment, at + 1, StringComparison.Ordinal))
                if (fragment.Length > 3 || at == 0 || !char.IsLetter(filename[at - 1]) || filename[..at].EndsWith("lib", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static bool StartsWithAny(string value, string[] prefixes)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        foreach (var p in prefixes)
        {
            if (trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when the version id contains any of <see cref="PatchedVersionMarkers"/>.
    /// Pristine Mojang vanilla has version ids like "1.8.9", snapshot
    /// ids like "24w14a" / "1.19-pre3" / "1.21-rc1" — none contain a loader
    /// token.
    /// </summary>
    public static bool IsPatchedVersionId(string? versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId)) return false;
        foreach (var marker in PatchedVersionMarkers)
        {
            if (versionId.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
