/*
 * Binds the mod's settings through ModCommon.ConfigSync under seven sections and exposes each one
 * as a static read-only property. Bind has to run before any property is read, because every
 * ConfigEntry field stays null until Bind assigns it. Each numeric property applies a clamp or a
 * floor to the stored value on every read, so callers get an in-range number whatever the entry
 * holds. Strings, the key code and booleans are returned as stored.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace AirStrike;

internal static class Cfg
{
    /// <summary>
    /// Horn section entries, read through Recipe, Station, Cooldown, AimDistance and ModeKey; like
    /// every field here, they stay null until Bind assigns them.
    /// </summary>
    private static ConfigEntry<string> s_recipe, s_station;
    private static ConfigEntry<float> s_cooldown;
    private static ConfigEntry<float> s_aimDistance;
    private static ConfigEntry<KeyCode> s_modeKey;

    /// <summary>
    /// Bombs section entries, read through the Bomb* getters plus Craters, CraterRadius and
    /// CraterDepth.
    /// </summary>
    private static ConfigEntry<float> s_bombLength, s_bombWidth, s_bombRadius, s_bombDamage, s_bombToolDamage;
    private static ConfigEntry<int> s_bombCount;
    private static ConfigEntry<bool> s_craters;
    private static ConfigEntry<float> s_craterRadius, s_craterDepth;

    /// <summary>
    /// Napalm section entries, read through the Napalm* getters, CanisterCount, FireSpread,
    /// FireSpreadMargin and FireSpreadSeconds.
    /// </summary>
    private static ConfigEntry<float> s_napalmLength, s_napalmWidth, s_napalmSeconds, s_napalmDamage,
        s_fireSpreadMargin, s_fireSpreadSeconds;
    private static ConfigEntry<int> s_canisterCount;
    private static ConfigEntry<bool> s_fireSpread;

    /// <summary>
    /// Valkyries section entries; their getters carry a Heli prefix except GunDamage, GunHitChance,
    /// Rockets and RocketDamage.
    /// </summary>
    private static ConfigEntry<float> s_heliCooldown, s_heliZone, s_heliOrbitSeconds, s_heliOrbitRadius,
        s_heliAltitude, s_heliSpeed, s_heliArrival, s_heliScale, s_gunDamage, s_gunHitChance, s_rocketDamage;
    private static ConfigEntry<int> s_heliCount, s_rockets;

    /// <summary>
    /// Damage section switches: Patches reads DamagePlayers in the Aoe hit check, and reads
    /// ProtectWards both there and in the cinder burn check.
    /// </summary>
    private static ConfigEntry<bool> s_damagePlayers, s_protectWards;

    /// <summary>
    /// Bomber section entries; their getters have no prefix, so Altitude, Speed, Arrival and Scale
    /// are the bomber's values, not the helicopters'.
    /// </summary>
    private static ConfigEntry<float> s_altitude, s_speed, s_arrival, s_scale;

    /// <summary>
    /// Audio section: three volume levels plus the radius read through HearRadius.
    /// </summary>
    private static ConfigEntry<float> s_musicVolume, s_voiceVolume, s_engineVolume, s_hearRadius;

    /// <summary>
    /// Shorthands for the bounds passed to Bind. Float literals pick the float overload and int
    /// literals pick the int one, so Range(1, 60) yields an AcceptableValueRange&lt;int&gt; to
    /// match a ConfigEntry&lt;int&gt;.
    /// </summary>
    private static AcceptableValueRange<float> Range(float min, float max) => new(min, max);
    private static AcceptableValueRange<int> Range(int min, int max) => new(min, max);

    /// <summary>
    /// Assigns every entry field declared above, so it must run before any getter below is read;
    /// Plugin.Awake calls it right after ModCommon.ConfigSync.Init.
    /// </summary>
    public static void Bind(ConfigFile f)
    {
        // The seven sections are declared, each with a second display name, before any entry in
        // them is bound.
        ModCommon.ConfigSync.Section("Horn", "Рог");
        ModCommon.ConfigSync.Section("Bombs", "Бомбы");
        ModCommon.ConfigSync.Section("Napalm", "Напалм");
        ModCommon.ConfigSync.Section("Valkyries", "Вертолёты");
        ModCommon.ConfigSync.Section("Damage", "Урон");
        ModCommon.ConfigSync.Section("Bomber", "Бомбардировщик");
        ModCommon.ConfigSync.Section("Audio", "Звук");

        // The default recipe lists three ingredients as comma-separated item:amount pairs.
        s_recipe = ModCommon.ConfigSync.Bind("Horn", "Recipe", "Bronze:5,SurtlingCore:3,HardAntler:1",
            "Рецепт рога", "Предметы для крафта боевого рога.");
        s_station = ModCommon.ConfigSync.Bind("Horn", "CraftingStation", "forge",
            "Станция для рога", "Префаб станции, на которой крафтится рог. Пусто — крафт с рук.");
        // This horn cooldown and the separate Valkyries cooldown further down are bound to the
        // same 0–3600 range, and both getters apply only the lower bound.
        s_cooldown = ModCommon.ConfigSync.Bind("Horn", "CooldownSeconds", 300f,
            "Перезарядка удара, с", "Секунды (игрового времени), через которые тот же игрок может вызвать новый удар.",
            true, Range(0f, 3600f));
        s_aimDistance = ModCommon.ConfigSync.Bind("Horn", "MaxAimDistance", 150f,
            "Дальность прицела, м", "Как далеко можно отметить цель.",
            true, Range(10f, 500f));
        // The entry is typed as KeyCode, so its default is a Unity key code rather than a string.
        s_modeKey = ModCommon.ConfigSync.Bind("Horn", "ToggleModeKey", KeyCode.R,
            "Клавиша смены режима", "Во время прицеливания переключает бомбы, напалм и вертолёты.",
            false);

        s_bombLength = ModCommon.ConfigSync.Bind("Bombs", "StripLength", 60f,
            "Длина полосы, м", "Длина полосы ковровой бомбардировки.", true, Range(5f, 300f));
        s_bombWidth = ModCommon.ConfigSync.Bind("Bombs", "StripWidth", 16f,
            "Ширина полосы, м", "Ширина полосы ковровой бомбардировки.", true, Range(1f, 100f));
        // Integer entry, so Range(1, 60) resolves to the int overload of Range.
        s_bombCount = ModCommon.ConfigSync.Bind("Bombs", "BombCount", 14,
            "Бомб", "Сколько бомб падает вдоль полосы.", true, Range(1, 60));
        s_bombRadius = ModCommon.ConfigSync.Bind("Bombs", "BlastRadius", 6f,
            "Радиус взрыва, м", "Радиус взрыва одной бомбы. К краю урон слабеет.", true, Range(1f, 30f));
        s_bombDamage = ModCommon.ConfigSync.Bind("Bombs", "BlastDamage", 160f,
            "Урон взрыва", "Дробящий урон в центре взрыва.", true, Range(0f, 2000f));
        s_bombToolDamage = ModCommon.ConfigSync.Bind("Bombs", "ChopPickaxeDamage", 150f,
            "Урон по деревьям и камням", "Рубящий и кирочный урон в центре взрыва (деревья, камни, руда).",
            true, Range(0f, 2000f));
        // Boolean entries are bound without a range argument.
        s_craters = ModCommon.ConfigSync.Bind("Bombs", "Craters", true,
            "Воронки", "Бомбы оставляют воронки в земле.");
        s_craterRadius = ModCommon.ConfigSync.Bind("Bombs", "CraterRadius", 4f,
            "Радиус воронки, м", "Радиус воронки.", true, Range(1f, 15f), false, true);
        s_craterDepth = ModCommon.ConfigSync.Bind("Bombs", "CraterDepth", 1.6f,
            "Глубина воронки, м", "Глубина воронки в центре.", true, Range(0.1f, 6f), false, true);

        s_napalmLength = ModCommon.ConfigSync.Bind("Napalm", "StripLength", 50f,
            "Длина полосы, м", "Длина полосы напалма.", true, Range(5f, 300f));
        s_napalmWidth = ModCommon.ConfigSync.Bind("Napalm", "StripWidth", 12f,
            "Ширина полосы, м", "Ширина полосы напалма.", true, Range(1f, 100f));
        s_canisterCount = ModCommon.ConfigSync.Bind("Napalm", "CanisterCount", 8,
            "Баков", "Сколько баков с напалмом падает вдоль полосы.", true, Range(1, 40));
        s_napalmSeconds = ModCommon.ConfigSync.Bind("Napalm", "BurnSeconds", 15f,
            "Горение, с", "Сколько горит сам напалм.", true, Range(1f, 120f));
        s_napalmDamage = ModCommon.ConfigSync.Bind("Napalm", "FireDamage", 20f,
            "Урон огнём", "Урон огнём каждые полсекунды всему, что стоит в горящем напалме. Ещё и поджигает.",
            true, Range(0f, 500f));
        s_fireSpread = ModCommon.ConfigSync.Bind("Napalm", "FireSpread", true,
            "Огонь распространяется", "Напалм поджигает траву, деревья и деревянные постройки, и огонь расходится, как в Пепельных землях.");
        s_fireSpreadMargin = ModCommon.ConfigSync.Bind("Napalm", "FireSpreadMargin", 25f,
            "Огонь за полосой, м", "Насколько далеко за полосу может уйти огонь.", true, Range(0f, 200f));
        s_fireSpreadSeconds = ModCommon.ConfigSync.Bind("Napalm", "FireSpreadSeconds", 120f,
            "Огонь расходится, с", "Сколько секунд после удара огонь продолжает распространяться. Дождь тушит раньше.",
            true, Range(0f, 1800f));

        s_heliCooldown = ModCommon.ConfigSync.Bind("Valkyries", "CooldownSeconds", 600f,
            "Перезарядка вертолётов, с", "Секунды (игрового времени), через которые тот же игрок может снова вызвать вертолёты.",
            true, Range(0f, 3600f));
        s_heliZone = ModCommon.ConfigSync.Bind("Valkyries", "ZoneRadius", 25f,
            "Радиус зоны, м", "Радиус отмеченной зоны. Пулемётчики стреляют только по врагам внутри неё.", true, Range(5f, 100f));
        // Helicopter count and rockets are int entries; rockets may be 0, while the count starts
        // at 1.
        s_heliCount = ModCommon.ConfigSync.Bind("Valkyries", "Helicopters", 3,
            "Вертолётов", "Сколько вертолётов в звене.", true, Range(1, 8));
        s_heliOrbitSeconds = ModCommon.ConfigSync.Bind("Valkyries", "OrbitSeconds", 30f,
            "Кружат над зоной, с", "Сколько вертолёты кружат над зоной, прежде чем улететь.", true, Range(5f, 180f));
        s_heliOrbitRadius = ModCommon.ConfigSync.Bind("Valkyries", "OrbitRadius", 40f,
            "Радиус круга, м", "Радиус круга, по которому они летают над зоной.", true, Range(15f, 150f));
        s_heliAltitude = ModCommon.ConfigSync.Bind("Valkyries", "Altitude", 28f,
            "Высота, м", "Высота полёта над целью, пока кружат.", true, Range(10f, 150f));
        s_heliSpeed = ModCommon.ConfigSync.Bind("Valkyries", "Speed", 45f,
            "Скорость, м/с", "Скорость подлёта и отлёта.", true, Range(15f, 120f));
        s_heliArrival = ModCommon.ConfigSync.Bind("Valkyries", "ArrivalSeconds", 12f,
            "Подлёт, с", "Секунды от вызова до прибытия вертолётов к зоне.", true, Range(4f, 60f));
        s_heliScale = ModCommon.ConfigSync.Bind("Valkyries", "Scale", 1.35f,
            "Размер вертолёта", "Размер вертолёта. 1,35 — настоящий UH-1, около 13 м в длину.", true, Range(0.1f, 5f));
        s_gunDamage = ModCommon.ConfigSync.Bind("Valkyries", "GunDamage", 14f,
            "Урон пулемёта", "Колющий урон одной пули бортового пулемёта.", true, Range(0f, 500f));
        // Hit chance is a fraction from 0 to 1, not a percentage.
        s_gunHitChance = ModCommon.ConfigSync.Bind("Valkyries", "GunHitChance", 0.55f,
            "Попадания пулемёта", "Доля пуль бортового пулемёта, которые попадают (0–1).", true, Range(0f, 1f));
        s_rockets = ModCommon.ConfigSync.Bind("Valkyries", "RocketsPerHelicopter", 4,
            "Ракет на вертолёт", "Сколько ракет выпускает каждый вертолёт, парами, по самым крепким врагам.",
            true, Range(0, 20));
        s_rocketDamage = ModCommon.ConfigSync.Bind("Valkyries", "RocketDamage", 120f,
            "Урон ракеты", "Дробящий урон в центре взрыва ракеты (радиус 4 м).", true, Range(0f, 2000f));

        s_damagePlayers = ModCommon.ConfigSync.Bind("Damage", "DamagePlayers", true,
            "Урон по игрокам", "Бомбы и напалм ранят и игроков, включая того, кто вызвал удар.");
        s_protectWards = ModCommon.ConfigSync.Bind("Damage", "ProtectWardedAreas", true,
            "Защита под вардом", "Внутри активного варда: постройки не повреждаются, нет воронок и огня. Существ там всё равно задевает.");

        s_altitude = ModCommon.ConfigSync.Bind("Bomber", "Altitude", 130f,
            "Высота, м", "Высота полёта над целью.", true, Range(30f, 500f));
        s_speed = ModCommon.ConfigSync.Bind("Bomber", "Speed", 70f,
            "Скорость, м/с", "Скорость полёта.", true, Range(10f, 400f));
        s_arrival = ModCommon.ConfigSync.Bind("Bomber", "ArrivalSeconds", 12f,
            "Подлёт, с", "Секунды от вызова до момента, когда бомбардировщик над целью.", true, Range(4f, 60f));
        s_scale = ModCommon.ConfigSync.Bind("Bomber", "Scale", 1f,
            "Размер бомбардировщика", "Размер бомбардировщика. 1 — настоящий B-2, размах крыльев 52 м.", true, Range(0.05f, 5f));

        // Volume entries share the 0–1 range that their getters enforce with Clamp01.
        s_musicVolume = ModCommon.ConfigSync.Bind("Audio", "MusicVolume", 0.68f,
            "Громкость музыки", "Громкость музыки удара (sounds/fortunate_son.*).", false, Range(0f, 1f));
        s_voiceVolume = ModCommon.ConfigSync.Bind("Audio", "VoiceVolume", 1f,
            "Громкость голоса", "Громкость фразы при вызове (sounds/good_morning.*).", false, Range(0f, 1f));
        s_engineVolume = ModCommon.ConfigSync.Bind("Audio", "EngineVolume", 1f,
            "Громкость моторов", "Громкость моторов бомбардировщика и падающих бомб.", false, Range(0f, 1f));
        s_hearRadius = ModCommon.ConfigSync.Bind("Audio", "MusicRadius", 300f,
            "Слышно в радиусе, м", "Игроки ближе этого расстояния к цели слышат фразу и музыку.",
            false, Range(0f, 1000f));
    }

    /// <summary>
    /// Getters read the entry's current Value on every access, so a changed setting takes effect on
    /// the next read. Each clamp repeats the bounds given to Bind, except for the damage values,
    /// both cooldowns and HearRadius, which only floor at zero.
    /// </summary>
    public static string Recipe => s_recipe.Value;
    public static string Station => s_station.Value;
    /// <summary>
    /// Floor only: a stored -5 reads as 0, while a positive value is returned as stored.
    /// </summary>
    public static float Cooldown => Mathf.Max(0, s_cooldown.Value);
    /// <summary>
    /// Two-sided clamp: 600 reads as 500 and 3 reads as 10.
    /// </summary>
    public static float AimDistance => Mathf.Clamp(s_aimDistance.Value, 10, 500);
    public static KeyCode ModeKey => s_modeKey.Value;

    public static float BombLength => Mathf.Clamp(s_bombLength.Value, 5, 300);
    public static float BombWidth => Mathf.Clamp(s_bombWidth.Value, 1, 100);
    /// <summary>
    /// Mathf.Clamp's int overload keeps the result an int; a stored 0 reads as 1, so the count is
    /// never below one.
    /// </summary>
    public static int BombCount => Mathf.Clamp(s_bombCount.Value, 1, 60);
    public static float BombRadius => Mathf.Clamp(s_bombRadius.Value, 1, 30);
    /// <summary>
    /// Damage values only floor at zero, so 0 is a valid result.
    /// </summary>
    public static float BombDamage => Mathf.Max(0, s_bombDamage.Value);
    public static float BombToolDamage => Mathf.Max(0, s_bombToolDamage.Value);
    /// <summary>
    /// Booleans, like the strings and the key code above, come back exactly as stored.
    /// </summary>
    public static bool Craters => s_craters.Value;
    public static float CraterRadius => Mathf.Clamp(s_craterRadius.Value, 1, 15);
    public static float CraterDepth => Mathf.Clamp(s_craterDepth.Value, 0.1f, 6);

    public static float NapalmLength => Mathf.Clamp(s_napalmLength.Value, 5, 300);
    public static float NapalmWidth => Mathf.Clamp(s_napalmWidth.Value, 1, 100);
    public static int CanisterCount => Mathf.Clamp(s_canisterCount.Value, 1, 40);
    /// <summary>
    /// Burn time has a floor of 1 s, whereas FireSpreadSeconds below can read as 0.
    /// </summary>
    public static float NapalmSeconds => Mathf.Clamp(s_napalmSeconds.Value, 1, 120);
    public static float NapalmDamage => Mathf.Max(0, s_napalmDamage.Value);
    public static bool FireSpread => s_fireSpread.Value;
    public static float FireSpreadMargin => Mathf.Clamp(s_fireSpreadMargin.Value, 0, 200);
    public static float FireSpreadSeconds => Mathf.Clamp(s_fireSpreadSeconds.Value, 0, 1800);

    public static float HeliCooldown => Mathf.Max(0, s_heliCooldown.Value);
    public static float HeliZone => Mathf.Clamp(s_heliZone.Value, 5, 100);
    /// <summary>
    /// A stored 0 reads as 1, so at least one helicopter is reported.
    /// </summary>
    public static int HeliCount => Mathf.Clamp(s_heliCount.Value, 1, 8);
    public static float HeliOrbitSeconds => Mathf.Clamp(s_heliOrbitSeconds.Value, 5, 180);
    public static float HeliOrbitRadius => Mathf.Clamp(s_heliOrbitRadius.Value, 15, 150);
    public static float HeliAltitude => Mathf.Clamp(s_heliAltitude.Value, 10, 150);
    public static float HeliSpeed => Mathf.Clamp(s_heliSpeed.Value, 15, 120);
    public static float HeliArrival => Mathf.Clamp(s_heliArrival.Value, 4, 60);
    public static float HeliScale => Mathf.Clamp(s_heliScale.Value, 0.1f, 5);
    public static float GunDamage => Mathf.Max(0, s_gunDamage.Value);
    /// <summary>
    /// Clamp01 keeps the fraction in range: 1.3 reads as 1 and -0.2 reads as 0.
    /// </summary>
    public static float GunHitChance => Mathf.Clamp01(s_gunHitChance.Value);
    /// <summary>
    /// Unlike HeliCount, the floor here is 0, so a stored 0 is returned as 0.
    /// </summary>
    public static int Rockets => Mathf.Clamp(s_rockets.Value, 0, 20);
    public static float RocketDamage => Mathf.Max(0, s_rocketDamage.Value);

    public static bool DamagePlayers => s_damagePlayers.Value;
    public static bool ProtectWards => s_protectWards.Value;

    /// <summary>
    /// Bomber getters; the 0.05 floor on Scale keeps the returned scale above zero.
    /// </summary>
    public static float Altitude => Mathf.Clamp(s_altitude.Value, 30, 500);
    public static float Speed => Mathf.Clamp(s_speed.Value, 10, 400);
    public static float Arrival => Mathf.Clamp(s_arrival.Value, 4, 60);
    public static float Scale => Mathf.Clamp(s_scale.Value, 0.05f, 5);

    /// <summary>
    /// Same Clamp01 treatment as GunHitChance, so 1.5 reads as 1.
    /// </summary>
    public static float MusicVolume => Mathf.Clamp01(s_musicVolume.Value);
    public static float VoiceVolume => Mathf.Clamp01(s_voiceVolume.Value);
    public static float EngineVolume => Mathf.Clamp01(s_engineVolume.Value);
    /// <summary>
    /// Floor only, like Cooldown: a negative radius reads as 0.
    /// </summary>
    public static float HearRadius => Mathf.Max(0, s_hearRadius.Value);
}
