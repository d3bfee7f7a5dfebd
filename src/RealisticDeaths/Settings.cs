/*
 * Declares the mod's settings as static fields and methods marked with ThunderRoad mod-option
 * attributes, grouped into categories by the category constants and their categoryOrder. The rest
 * of the mod reads these fields as its settings. Each defaultValueIndex is chosen so that it
 * selects the same value as the field's initializer. The Preset row hands its choice to
 * StylePresets.ApplyStyle, and the display names of thirteen of these options are the exact
 * strings StylePresets looks up, so renaming an option here breaks its preset link.
 */
using DeathCore;
using ThunderRoad;

namespace RealisticDeaths
{
    public static partial class Settings
    {
        /// <summary>
        /// Category labels shown in the menu; the categoryOrder numbers on each option, 0 to 5, set
        /// the order of these groups.
        /// </summary>
        const string General = "Realistic Deaths";
        const string Moves = "Dying";
        const string Hurt = "Injuries";
        const string Behaviour = "Behaviour";
        const string Advanced = "Advanced";
        const string About = "About";

        /// <summary>
        /// For the on/off rows, index 1 goes with true and index 0 with false, matching each
        /// initializer.
        /// </summary>
        [ModOption("Enabled", "Turns the whole mod on or off.",
            category = General, categoryOrder = 0, order = 0, defaultValueIndex = 1)]
        public static bool Enabled = true;

        /// <summary>
        /// Default index 2 picks Normal from StyleValues (Custom, Fun, Normal, Realistic, Brutal),
        /// which matches the Normal preset's values being the field defaults.
        /// </summary>
        [ModOption("Preset", "Sets the main options at once. Fun keeps deaths quick and wounded enemies in the fight. Normal is the default. Realistic means longer deaths, badly hurt enemies give up and a few play dead. Brutal is long and merciless, with enemies who beg and often play dead. Change any of them afterwards and this shows Custom.",
            category = General, categoryOrder = 0, order = 1, defaultValueIndex = 2, valueSourceName = "StyleValues")]
        [ModOptionDontSave]
        [ModOptionApplyOnPress]
        public static void Style(string style)
        {
            // Choosing Custom reaches here too, but ApplyStyle has no values for it and leaves
            // every option unchanged.
            StylePresets.ApplyStyle(style);
        }

        /// <summary>
        /// Each entry's value is the preset name string that ApplyStyle and SyncPreset compare
        /// against.
        /// </summary>
        static ModOptionParameter[] StyleValues()
        {
            return new[]
            {
                new ModOptionString("Custom", null, StylePresets.Custom),
                new ModOptionString("Fun", null, StylePresets.Fun),
                new ModOptionString("Normal", null, StylePresets.Normal),
                new ModOptionString("Realistic", null, StylePresets.Realistic),
                new ModOptionString("Brutal", null, StylePresets.Brutal),
            };
        }

        /// <summary>
        /// Index 20 of the values 0 to 100 in steps of 5 is 100, the field's initial value and the
        /// value in every preset.
        /// </summary>
        [ModOption("Chance", "Percent of kills that end in death throes instead of dropping dead.",
            category = General, categoryOrder = 0, order = 2, defaultValueIndex = 20)]
        [ModOptionSlider]
        [ModOptionIntValues(0, 100, 5)]
        public static int Chance = 100;

        /// <summary>
        /// Index 10 of the values 1 to 120 in steps of 0.5 is 1 + 10 × 0.5 = 6.
        /// </summary>
        [ModOption("Shortest", "Fewest seconds an enemy takes to die.",
            category = General, categoryOrder = 0, order = 3, defaultValueIndex = 10)]
        [ModOptionSlider]
        [ModOptionFloatValues(1, 120, 0.5f)]
        public static float MinDuration = 6f;

        /// <summary>
        /// Index 20 in the same range is 1 + 20 × 0.5 = 11; nothing here stops Longest from being
        /// set below Shortest.
        /// </summary>
        [ModOption("Longest", "Most seconds an enemy takes to die.",
            category = General, categoryOrder = 0, order = 4, defaultValueIndex = 20)]
        [ModOptionSlider]
        [ModOptionFloatValues(1, 120, 0.5f)]
        public static float MaxDuration = 11f;

        /// <summary>
        /// Index 3 of the values 0.25 to 2 in steps of 0.25 is 1; the Fun and Brutal presets use
        /// 1.25 and 1.5, which are also steps of this slider.
        /// </summary>
        [ModOption("Strength", "How hard they move while dying. Lower is calmer, higher is more violent.",
            category = General, categoryOrder = 0, order = 5, defaultValueIndex = 3)]
        [ModOptionSlider]
        [ModOptionFloatValues(0.25f, 2f, 0.25f)]
        public static float Strength = 1f;

        [ModOption("Only My Kills", "Only enemies you kill get death throes, not ones killed by other enemies.",
            category = General, categoryOrder = 0, order = 6, defaultValueIndex = 0)]
        public static bool OnlyPlayerKills = false;

        /// <summary>
        /// Index 11 in steps of 5 from 0 is 55.
        /// </summary>
        [ModOption("Crawl Chance", "Percent of dying enemies that try to drag themselves away. Throat and head wounds crawl less. Enemies that are down but still alive always crawl.",
            category = Moves, categoryOrder = 1, order = 0, defaultValueIndex = 11)]
        [ModOptionSlider]
        [ModOptionIntValues(0, 100, 5)]
        public static int CrawlChance = 55;

        [ModOption("Crawl Away", "Crawlers drag themselves away from you, and some go for the weapon they dropped.",
            category = Moves, categoryOrder = 1, order = 1, defaultValueIndex = 1)]
        public static bool CrawlAway = true;

        /// <summary>
        /// Index 8 in steps of 5 from 0 is 40.
        /// </summary>
        [ModOption("Seizure Chance", "Percent of enemies that go into a full fit as they die instead of only a few jerks. Head wounds usually cause one, and lightning, fire and strangling always do.",
            category = Moves, categoryOrder = 1, order = 2, defaultValueIndex = 8)]
        [ModOptionSlider]
        [ModOptionIntValues(0, 100, 5)]
        public static int SeizureChance = 40;

        [ModOption("Twitches", "Random kicks and twitches while they die.",
            category = Moves, categoryOrder = 1, order = 3, defaultValueIndex = 1)]
        public static bool Spasms = true;

        [ModOption("Hold Their Wounds", "Hurt and dying enemies press a free hand on their worst wound. Pressing slows the bleeding.",
            category = Moves, categoryOrder = 1, order = 4, defaultValueIndex = 1)]
        public static bool HoldWounds = true;

        [ModOption("Groans", "Dying enemies make the sounds their wound allows: screams and groans from body and limb wounds, gurgles from throat and lung wounds, only breathing after head wounds, shocks and strangling.",
            category = Moves, categoryOrder = 1, order = 5, defaultValueIndex = 1)]
        public static bool Groans = true;

        [ModOption("Choking On Blood", "Throat and lung wounds make them choke and gurgle on their blood instead of screaming.",
            category = Moves, categoryOrder = 1, order = 6, defaultValueIndex = 1)]
        public static bool BloodChoke = true;

        [ModOption("Bleeding", "Stab and cut wounds keep bleeding and stumps spurt. Follows the game's blood setting.",
            category = Moves, categoryOrder = 1, order = 7, defaultValueIndex = 1)]
        public static bool Bleeding = true;

        [ModOption("Floor Blood", "Blood pools under the body, crawl trails and drips on the ground. PC only, the game turns blood on the floor off on Quest. Turn off for more frame rate.",
            category = Moves, categoryOrder = 1, order = 8, defaultValueIndex = 1)]
        public static bool FloorBlood = true;

        /// <summary>
        /// Index 11 of the values 15 to 600 in steps of 15 is 15 + 11 × 15 = 180; Brutal's 600 is
        /// the top step.
        /// </summary>
        [ModOption("Blood Lasts", "Seconds that blood pools and crawl trails stay on the ground.",
            category = Moves, categoryOrder = 1, order = 9, defaultValueIndex = 11)]
        [ModOptionSlider]
        [ModOptionIntValues(15, 600, 15)]
        public static int BloodLasts = 180;

        [ModOption("Finishing Blow", "A stab or hard blow to a dying enemy's head, neck or chest, or a spell, ends it on the spot. Lighter hits make them flinch.",
            category = Moves, categoryOrder = 1, order = 10, defaultValueIndex = 1)]
        public static bool FinishingBlow = true;

        [ModOption("Close Their Eyes", "Their eyes slowly close as they go still, or droop half shut like many real deaths, most of all head wounds. Turn off to leave them all open.",
            category = Moves, categoryOrder = 1, order = 11, defaultValueIndex = 1)]
        public static bool CloseEyes = true;


        [ModOption("Vital Hits Kill", "A blade into the brain or heart, a cut throat or a stab to the back of the neck kills, however much health the enemy has. Health mods still make the rest of the body tougher.",
            category = Hurt, categoryOrder = 2, order = 0, defaultValueIndex = 1)]
        public static bool VitalHits = true;

        [ModOption("Lost Limbs", "Cutting off an enemy's arm, lower leg or foot no longer kills them on the spot. They go down, can't get back up and crawl away bleeding until they bleed out or you finish them.",
            category = Hurt, categoryOrder = 2, order = 1, defaultValueIndex = 1)]
        public static bool LostLimbs = true;

        [ModOption("Crippling Wounds", "Deep cuts or broken bones in both legs, or a blade in the lower spine, put an enemy on the ground for good. They drag themselves on their arms until they bleed out or you finish them.",
            category = Hurt, categoryOrder = 2, order = 2, defaultValueIndex = 1)]
        public static bool Crippling = true;

        [ModOption("Wounds Slow Them", "A badly hurt leg makes an enemy limp and sometimes buckle. A ruined sword arm makes them drop the weapon and back away holding it.",
            category = Hurt, categoryOrder = 2, order = 3, defaultValueIndex = 1)]
        public static bool SlowedByWounds = true;

        [ModOption("Broken Bones", "A hard blunt blow can break a bone with a loud crack. It takes about the force it would in real life, so a heavy weapon swung hard breaks bones and a light tap doesn't. A broken arm drops its weapon and hangs useless, a broken shin or thigh drops them for good and they drag themselves along, a broken jaw sits crooked and bleeds, and broken ribs leave them breathing short and crying out when hit there again. Now and then a broken rib punctures a lung and they start coughing blood.",
            category = Hurt, categoryOrder = 2, order = 4, defaultValueIndex = 1)]
        public static bool BrokenBones = true;

        /// <summary>
        /// Index 4 in steps of 25 from 0 is 100; the Fun and Brutal presets use 50 and 150.
        /// </summary>
        [ModOption("Wound Bleeding", "How fast enemies bleed from wounds while they still fight. As the blood runs out they go pale, breathe hard, slow down, reel and finally collapse. A cut to the inner thigh bleeds out in seconds. 0 turns it off.",
            category = Hurt, categoryOrder = 2, order = 5, defaultValueIndex = 4)]
        [ModOptionSlider]
        [ModOptionIntValues(0, 200, 25)]
        public static int WoundBleed = 100;

        /// <summary>
        /// Index 5 of the values 15 to 120 in steps of 5 is 40.
        /// </summary>
        [ModOption("Bleed Out Time", "Seconds an enemy who is down for good lasts before bleeding out. A lost arm bleeds slower and lasts half as long again, broken legs bleed inside and last twice as long, and collapsing from blood loss halves it.",
            category = Hurt, categoryOrder = 2, order = 6, defaultValueIndex = 5)]
        [ModOptionSlider]
        [ModOptionIntValues(15, 120, 5)]
        public static int BleedOut = 40;


        [ModOption("Sure Footing", "Healthy enemies only stagger from punches, kicks and lighter blows instead of falling over. Enemies with hurt legs or heavy blood loss, and anyone hit really hard, still go down.",
            category = Behaviour, categoryOrder = 3, order = 0, defaultValueIndex = 1)]
        public static bool SureFooting = true;

        /// <summary>
        /// Default index 1 selects the Weapons entry, whose value is 1; the presets store 1 or 2,
        /// which IndexOfValue matches against these entry values.
        /// </summary>
        [ModOption("Knockouts", "A hard blow to the head can knock an enemy out cold for 6 to 14 seconds. Knocked out enemies breathe slowly, dead ones make no sound.",
            category = Behaviour, categoryOrder = 3, order = 1, defaultValueIndex = 1, valueSourceName = "KnockoutValues")]
        public static int Knockouts = 1;
        /// <summary>
        /// The stored value is the entry's number, not its position, though here the two happen to
        /// agree.
        /// </summary>
        static ModOptionParameter[] KnockoutValues()
        {
            return new[]
            {
                new ModOptionInt("Off", 0),
                new ModOptionInt("Weapons", 1),
                new ModOptionInt("Weapons And Fists", 2),
            };
        }

        /// <summary>
        /// Index 2 of the values 0 to 20 in steps of 2 is 4.
        /// </summary>
        [ModOption("Groggy Time", "Seconds a knocked out enemy stays slow and clumsy after coming round. 0 puts them straight back to full speed.",
            category = Behaviour, categoryOrder = 3, order = 2, defaultValueIndex = 2)]
        [ModOptionSlider]
        [ModOptionIntValues(0, 20, 2)]
        public static int Groggy = 4;

        /// <summary>
        /// Default index 1 selects Back Off, value 1, matching the Normal preset.
        /// </summary>
        [ModOption("Will To Fight", "What badly hurt enemies do. They can fight to the end, back off for a moment, give up and drop their weapon, or run and beg for their life.",
            category = Behaviour, categoryOrder = 3, order = 3, defaultValueIndex = 1, valueSourceName = "WillValues")]
        public static int WillToFight = 1;
        static ModOptionParameter[] WillValues()
        {
            return new[]
            {
                new ModOptionInt("Fight To The End", 0),
                new ModOptionInt("Back Off", 1),
                new ModOptionInt("Give Up", 2),
                new ModOptionInt("Run And Beg", 3),
            };
        }

        [ModOption("Playing Possum", "Some enemies who are down for good go still and play dead when you come close, then start crawling away again once you look away or walk off. They still bleed out on time.",
            category = Behaviour, categoryOrder = 3, order = 4, defaultValueIndex = 0, valueSourceName = "PossumValues")]
        public static int PlayingPossum = 0;
        /// <summary>
        /// Here the values are percentages and not positions, so the presets store 25 or 60, and
        /// SameValue must match these numbers.
        /// </summary>
        static ModOptionParameter[] PossumValues()
        {
            return new[]
            {
                new ModOptionInt("Off", 0),
                new ModOptionInt("Rare", 25),
                new ModOptionInt("Often", 60),
            };
        }


        /// <summary>
        /// Index 5 of the values 1 to 16 is 6.
        /// </summary>
        [ModOption("Most At Once", "How many enemies can be dying at the same time. The oldest one goes still when a new one starts.",
            category = Advanced, categoryOrder = 4, order = 0, defaultValueIndex = 5)]
        [ModOptionSlider]
        [ModOptionIntValues(1, 16, 1)]
        public static int MaxAtOnce = 6;

        /// <summary>
        /// Index 5 of the values 4 to 40 in steps of 4 is 24.
        /// </summary>
        [ModOption("Blood Marks", "Most blood pools and trail marks one dying enemy leaves. Lower is easier on Quest.",
            category = Advanced, categoryOrder = 4, order = 1, defaultValueIndex = 5)]
        [ModOptionSlider]
        [ModOptionIntValues(4, 40, 4)]
        public static int BloodMarks = 24;

        [ModOption("Debug Log", "Writes extra detail to the game log. Leave off unless you're reporting a bug.",
            category = Advanced, categoryOrder = 4, order = 2, defaultValueIndex = 0)]
        public static bool DebugLog = false;


        /// <summary>
        /// This row only displays text; its one entry comes from CreditRow, so the field's own
        /// empty value is never shown.
        /// </summary>
        [ModOption("Credit", category = About, categoryOrder = 5,
            order = 0, valueSourceName = "CreditRow")]
        [ModOptionTextDisplay]
        public static string CreditText = "";

        static ModOptionParameter[] CreditRow()
        {
            return TextRow(Branding.GetBrandLine());
        }

        /// <summary>
        /// A read-only row shows its one entry, the text itself.
        /// </summary>
        static ModOptionParameter[] TextRow(string text)
        {
            return new ModOptionParameter[] { new ModOptionString(text, null, text) };
        }
    }
}
