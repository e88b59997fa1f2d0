/*
 * Picks one line of flavour speech for an NPC, in Spanish or English, from phrase tables written
 * into the code. Build reads the language once, then EvaluateMood sorts the NPC into a mood using
 * name matches, nearby danger and health. The Orsted, master and danger moods always return a
 * quote from their own table; the guard and relaxed moods return a guard quote only on a random
 * roll. Every other case builds a sentence from a random opener, tale and closer plus a
 * situational clause from GetObservation, which tests interior, heat, night, weather and then
 * biome, in that order. All randomness comes from UnityEngine.Random, and nothing but the readonly
 * tables is kept between calls.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Dialogue.Runtime
{
    /// <summary>
    /// Static, and holds no mutable state, so Build needs no setup and any caller can use it.
    /// </summary>
    internal static class DynamicPhraseBuilder
    {
        /// <summary>
        /// The numeric order of these values plays no part in selection; only the order of the
        /// if-chain in EvaluateMood decides which mood wins when several would fit.
        /// </summary>
        private enum Mood
        {
            GrimOrsted,
            MartialMaster,
            InDangerOrHurt,
            GuardDuty,
            RelaxedCheer,
        }

        /// <summary>
        /// Returns the first mood in a fixed chain: Orsted name, then master names, then danger or
        /// low health, then guard names, else RelaxedCheer. Each name test is a case-insensitive
        /// substring search, so a prefab named, say, "MyOrstedVariant" matches just as well as an
        /// exact name.
        /// </summary>
        private static Mood EvaluateMood(Character npc)
        {
            // Casting both sides to UnityEngine.Object uses Unity's overloaded equality, so an NPC
            // that has been destroyed also takes this early return. A null NPC still goes through
            // the relaxed-mood guard roll and the sentence builder in Build.
            if ((UnityEngine.Object)npc == (UnityEngine.Object)null)
                return Mood.RelaxedCheer;

            string prefabName = ((UnityEngine.Object)npc).name;
            string hoverName = npc.GetHoverName();

            // A match in either the object name or the hover name is enough. This is tested first,
            // so an Orsted NPC never gets master, danger or guard lines.
            if (prefabName.IndexOf("Orsted", StringComparison.OrdinalIgnoreCase) >= 0 ||
                hoverName.IndexOf("Orsted", StringComparison.OrdinalIgnoreCase) >= 0)
                return Mood.GrimOrsted;

            // "Kalman" is searched for in the prefab name only, while "Maestro" is searched for in
            // both names.
            if (prefabName.IndexOf("Kalman", StringComparison.OrdinalIgnoreCase) >= 0 ||
                prefabName.IndexOf("Maestro", StringComparison.OrdinalIgnoreCase) >= 0 ||
                hoverName.IndexOf("Maestro", StringComparison.OrdinalIgnoreCase) >= 0)
                return Mood.MartialMaster;

            // This test runs after the name tests, so Orsted and master NPCs keep their own lines
            // even when hurt, but a wounded guard switches to danger lines. For example, a guard
            // at 0.30 health stops here with InDangerOrHurt. The comparison is strict, so exactly
            // 0.45 does not count as hurt. The 20f is handed to WorldProbe.InDanger unchanged.
            if (WorldProbe.InDanger(npc, 20f) || npc.GetHealthPercentage() < 0.45f)
                return Mood.InDangerOrHurt;

            // Any one of the four substring hits marks guard duty. The two Spanish words are
            // searched for in the hover name only.
            if (prefabName.IndexOf("guard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                hoverName.IndexOf("guard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                hoverName.IndexOf("vigía", StringComparison.OrdinalIgnoreCase) >= 0 ||
                hoverName.IndexOf("guardia", StringComparison.OrdinalIgnoreCase) >= 0)
                return Mood.GuardDuty;

            // This is the fallback for every NPC that matched nothing above, including ordinary
            // villagers.
            return Mood.RelaxedCheer;
        }

        /// <summary>
        /// In Build, the es flag picks the Es or En table, and an index is then drawn from that
        /// table's own Length. The two language tables therefore do not have to stay the same size
        /// for indexing to work.
        /// </summary>
        private static readonly string[] OrstedQuotesEs = new[]
        {
            "El destino de este mundo no tolera debilidades. Concéntrate en tu misión.",
            "No desperdicies tu maná en juegos vanos. Las Siete Potencias exigen resolución absoluta.",
            "Ese estilo de combate tuyo carece de pulido, pero tu determinación aún es aceptable.",
            "La técnica de espada sin intención solo corta el aire; pon tu alma en cada estocada.",
            "Mantén la guardia. Siento una perturbación en el flujo del maná más adelante.",
            "Si encuentras a un enemigo superior, retrocede y prepárate. Morir como un necio no sirve de nada.",
        };

        private static readonly string[] OrstedQuotesEn = new[]
        {
            "The destiny of this realm tolerates no frailty. Focus solely upon your purpose.",
            "Squander not your mana on idle folly. The Seven Great Powers demand absolute resolve.",
            "Your martial footwork is unrefined, yet your determination remains passable.",
            "Bladecraft without purpose only cleaves empty air; thrust your soul into every strike.",
            "Keep your guard raised. I sense a disturbance in the mana currents ahead.",
            "If you meet a superior foe, withdraw and prepare. Dying a fool accomplishes nothing.",
        };

        /// <summary>
        /// Used only for MartialMaster, which always returns one of these lines and never reaches
        /// the composed sentence.
        /// </summary>
        private static readonly string[] MasterQuotesEs = new[]
        {
            "El Estilo del Dios del Agua espera el ataque rival; la paciencia es el arma definitiva.",
            "El Estilo del Dios de la Espada ataca antes de que el enemigo parpadee. Si dudas, estás muerto.",
            "El Estilo del Cauce del Norte utiliza todo a su alrededor: tierra, barro, hasta tu propia capa.",
            "Un verdadero maestro no busca la batalla, pero cuando desenfunda, la contienda ya está decidida.",
            "La respiración constante alimenta el flujo de batalla; nunca contengas el aliento al golpear.",
            "No temas al guerrero que practica diez mil cortes una vez, sino al que practica un corte diez mil veces.",
        };

        private static readonly string[] MasterQuotesEn = new[]
        {
            "The Water God Style awaits the foe's strike; steadfast patience is the supreme blade.",
            "The Sword God Style cleaves before the eye can blink. Hesitate, and you are slain.",
            "The North God Style turns all to weapon: earth, gravel, even the hem of your cloak.",
            "A true master seeks no brawl, yet when steel is drawn, the contest is already decided.",
            "Steady breathing fuels your Battle Aura; never hold your breath upon impact.",
            "Fear not the warrior who practiced ten thousand slashes once, but the one who practiced one slash ten thousand times.",
        };

        /// <summary>
        /// Used for InDangerOrHurt, which can come from nearby danger or from low health. For that
        /// reason the lines mix warnings about enemies with remarks about wounds.
        /// </summary>
        private static readonly string[] DangerQuotesEs = new[]
        {
            "¡Cuidado a los flancos! Hay enemigos cerca y no podemos permitirnos un descuido.",
            "Mis heridas arden, pero todavía puedo sostener el arma. ¡No bajes la guardia!",
            "Prepara el escudo y mantén la espalda cubierta; el peligro acecha tras los árboles.",
            "¡Si van a embestir, esperemos el momento exacto para contraatacar!",
            "Siento miradas hostiles en la espesura. Mantén el arma desenvainada.",
            "¡Respira hondo y aprieta el agarre! Si nos flanquean, cerremos filas de inmediato.",
        };

        private static readonly string[] DangerQuotesEn = new[]
        {
            "Watch our flanks! Foes lurk close by and we cannot afford any misstep.",
            "My cuts sting, yet I can still raise cold iron. Keep your guard high!",
            "Ready your shield and cover my back; danger prowls behind the timber.",
            "If they charge, brace for the precise heartbeat to counterattack!",
            "I feel hostile eyes peering from the brush. Keep steel drawn.",
            "Breathe deep and tighten your grip! If we are flanked, close ranks at once.",
        };

        /// <summary>
        /// Shared by two moods: GuardDuty draws from here on 40% of calls and RelaxedCheer on 20%.
        /// A relaxed villager can therefore also speak a guard joke.
        /// </summary>
        private static readonly string[] GuardQuotesEs = new[]
        {
            "Yo solía ser un aventurero como tú, hasta que una flecha de enano gris me dio en la rodilla.",
            "¿Qué pasa? ¿Alguien te ha robado tu pan dulce de miel?",
            "Yo también soñaba con dominar el Estilo del Dios de la Espada... hasta que me disloqué el hombro contra un pino.",
            "Un espadachín del Estilo del Agua me juró que podía desviar cualquier proyectil. Luego un chamán le tiró una roca.",
            "En el Norte dicen que arrojar tu propia espada al enemigo es la técnica suprema; yo lo llamo quedarte desarmado como un idiota.",
            "Mi compañero juró que con su Touki pararía la embestida de un lox. Todavía seguimos buscando su escudo en las copas de los árboles.",
            "¿Esperas que use magia sin conjuro? Mi único encantamiento son cuarenta kilos de hierro afilado cayendo sobre tu cráneo.",
            "Un mago del gremio quiso invocar una tormenta de vapor con agua y fuego, y lo único que consiguió fue cocer al jabalí que teníamos de montura.",
            "Decían que aquel mercenario tenía un ojo místico que veía dos segundos en el futuro... pero no vio venir la maza del troll.",
            "¿Has oído hablar de las Siete Potencias? Si ves a un tipo con abrigo blanco y mirada temible... corre y no mires atrás.",
            "Los novatos del gremio presumen de rango Santo, pero cuando escuchan el zumbido de un mosquito de las llanuras chillan como cervatillos.",
            "Mi maestro intentó canalizar el flujo de batalla en un hacha de leñador y terminó partiendo el tocón, el banco y su propia bota.",
            "Me dijeron que si practicas la Luz Silenciosa diez mil veces puedes partir una roca en dos. De momento solo espanto a los ciervos.",
            "Un guardia me preguntó si había visto a un espadachín de cabello plateado... le dije que si lo veo, me hago el dormido de inmediato.",
            "Hay quien cruza el océano buscando espadas encantadas legendarias, cuando una buena maza de madera dura resuelve el noventa por ciento de los problemas.",
            "¿Armadura ligera para moverte más rápido? Prefiero tres capas de cota de malla y sudar como un cerdo a que una garra me abra en canal.",
            "Un viejo veterano me dijo que el mejor estilo de esgrima es aquel que te permite volver a cenar a tu casa con la cabeza pegada al cuello.",
            "El herrero me juró que esta hoja fue templada con lágrimas de dragón y fuego divino; yo creo que solo usó salmuera y carbón barato.",
            "Vi a un tipo presumir de que su Touki resistía el veneno del pantano... terminó más verde que una sanguijuela pidiendo auxilio.",
            "No te metas en líos en esta aldea; mi espada tiene sed de pelea y hoy no tengo ganas de rellenar informes del gremio.",
            "Si alguna vez te cruzas con una bestia errante de rango calamidad, no te hagas el héroe: corre hacia el agua o trepa al árbol más alto.",
            "Respeta a los ancianos del fuego y mantén tu espada envainada mientras camines por estas calles, forastero.",
        };

        private static readonly string[] GuardQuotesEn = new[]
        {
            "I used to be an adventurer like you, until I took a greydwarf arrow to the knee.",
            "Let me guess... somebody stole your sweet honey cake?",
            "I once dreamed of mastering the Sword God Style... until I dislocated my shoulder against an oak tree.",
            "A swordsman of the Water God Style swore he could parry any missile. Then a shaman hurled a boulder at his head.",
            "Up North they claim throwing your own blade is the supreme martial art; around here we call it disarming yourself like a fool.",
            "My old mate swore his Battle Aura could stop a charging Lox. We are still searching for his buckler atop the pines.",
            "You expect me to cast silent sorcery? My only incantation is eighty pounds of honed iron crashing onto your skull.",
            "A guild apprentice tried weaving steam magic with fire and torrential rain, and only succeeded in poaching our pack boar alive.",
            "They claimed that mercenary had a mystic demon eye seeing two seconds into the future... yet he never saw the troll's club swinging low.",
            "Have you heard whispers of the Seven Great Powers? If you ever spot a lone wanderer in a white coat with a chilling gaze... turn and run.",
            "Guild greenhorns brag of Saint rank mastery, yet the instant a plains deathsquito buzzes near their ear they screech like wet kittens.",
            "My mentor tried infusing battle aura into a woodsman's axe and ended up splitting the anvil, the workbench, and his own boot clean in half.",
            "They told me ten thousand swings of the Longsword of Light would cleave stone. Thus far I've only frightened away startled stags.",
            "A watchman asked if I'd seen an outland swordsman with silver hair... I told him if I ever do, I'll pretend to be fast asleep.",
            "Fools sail across the stormy seas hunting for enchanted relic blades, when a sturdy wooden club solves nine out of ten squabbles.",
            "Light armor so you can dance like the wind? I'd rather wear three layers of iron rings and sweat like a swine than have claws tear my belly open.",
            "A battered veteran told me the supreme school of swordsmanship is whichever allows you to walk home and eat dinner in one piece.",
            "The blacksmith swore this blade was quenched in dragon tears and celestial fire; truth is, he just used salty brine and cheap coal.",
            "I watched a fellow boast his Touki made him immune to swamp venom... he ended up greener than a leech begging for herbal mead.",
            "Stay out of trouble in this village; my blade is thirsty for a brawl and I have zero patience for guild paperwork today.",
            "If you ever run into a calamity-class wandering beast in the wild, don't play the hero: sprint toward water or scramble up the tallest fir.",
            "Respect the elders by the hearth and keep your weapon sheathed while walking these streets, stranger.",
        };

        /// <summary>
        /// Spanish is the default. With no Localization instance the method returns true, and
        /// otherwise only a selected language equal to "Spanish", ignoring case, counts as Spanish.
        /// Every other language gets the English tables.
        /// </summary>
        private static bool IsSpanish()
        {
            if ((object)global::Localization.instance == null)
                return true;
            return string.Equals(global::Localization.instance.GetSelectedLanguage(),
                "Spanish", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns either a whole quote or a composed sentence. player is used only inside
        /// GetObservation, as the fallback position when npc is null.
        /// </summary>
        internal static string Build(Character npc, Player player)
        {
            // The language is read once, so the opener, tale, closer, connector words and
            // observation of one line always share a language.
            bool es = IsSpanish();
            Mood mood = EvaluateMood(npc);

            switch (mood)
            {
                case Mood.GrimOrsted:
                    string[] orstedQuotes = es ? OrstedQuotesEs : OrstedQuotesEn;
                    // UnityEngine.Random.Range with int arguments excludes the upper bound, so the
                    // index runs from 0 to Length - 1. The same pattern is used for every table
                    // below.
                    return orstedQuotes[UnityEngine.Random.Range(0, orstedQuotes.Length)];

                case Mood.MartialMaster:
                    string[] masterQuotes = es ? MasterQuotesEs : MasterQuotesEn;
                    return masterQuotes[UnityEngine.Random.Range(0, masterQuotes.Length)];

                case Mood.InDangerOrHurt:
                    string[] dangerQuotes = es ? DangerQuotesEs : DangerQuotesEn;
                    return dangerQuotes[UnityEngine.Random.Range(0, dangerQuotes.Length)];

                case Mood.GuardDuty:
                    // UnityEngine.Random.value lies in [0, 1], so this returns a guard quote
                    // roughly 40% of the time. A roll of 0.39 returns here, while 0.40 falls
                    // through to the break.
                    if (UnityEngine.Random.value < 0.4f)
                    {
                        string[] guardQuotes = es ? GuardQuotesEs : GuardQuotesEn;
                        return guardQuotes[UnityEngine.Random.Range(0, guardQuotes.Length)];
                    }
                    // Leaving the switch without a return sends guard and relaxed NPCs that lost
                    // their roll on to the composed sentence below.
                    break;

                case Mood.RelaxedCheer:
                    // Relaxed NPCs only reach the guard table on rolls below 0.2, about one call
                    // in five, which makes jokes rarer for them than for guards.
                    if (UnityEngine.Random.value < 0.2f)
                    {
                        string[] guardQuotes = es ? GuardQuotesEs : GuardQuotesEn;
                        return guardQuotes[UnityEngine.Random.Range(0, guardQuotes.Length)];
                    }
                    break;
            }

            // The three tables are chosen together by language. Each table is indexed separately,
            // so an opener and a closer are never paired by position.
            string[] openers = es ? OpenersEs : OpenersEn;
            string[] closers = es ? ClosersEs : ClosersEn;
            string[] tales = es ? TalesEs : TalesEn;

            // All three parts are drawn on every call, even though template 0 leaves out the tale
            // and template 2 leaves out the opener.
            string opener = openers[UnityEngine.Random.Range(0, openers.Length)];
            string closer = closers[UnityEngine.Random.Range(0, closers.Length)];
            string tale = tales[UnityEngine.Random.Range(0, tales.Length)];

            // The observation is also computed for every call. Template 1 does not use it, but its
            // position and weather lookups still run.
            string observation = GetObservation(npc, player, es);

            // The upper bound is excluded, so this gives 0 to 3 with roughly equal chance, and the
            // default branch handles 3.
            int templateMode = UnityEngine.Random.Range(0, 4);
            switch (templateMode)
            {
                case 0:
                    // Every observation ends with a comma, and every closer starts in lower case
                    // and ends with punctuation, so the two join into one sentence. For example:
                    // "Mark my words... the green meadows feel tranquil, yet one should never drop
                    // guard against feral boars, so keep both eyes wide open and your shield held
                    // high."
                    return $"{opener} {observation} {closer}";
                case 1:
                    // Tales carry no trailing punctuation, so the comma added here is what
                    // separates the tale from the closer.
                    return $"{opener} {tale}, {closer}";
                case 2:
                    // Here the observation starts the sentence, so its first character is
                    // upper-cased. observation[0] always exists because every branch of
                    // GetObservation returns a non-empty literal. The observation's own trailing
                    // comma runs straight into "In fact" / "De hecho".
                    return $"{char.ToUpper(observation[0])}{observation.Substring(1)} {(es ? "De hecho" : "In fact")}, {tale}, {closer}";
                default:
                    // Uses all four parts. As in template 2, the trailing comma of the observation
                    // sits directly before the connector word.
                    return $"{opener} {observation} {(es ? "Además" : "Moreover")}, {tale}, {closer}";
            }
        }

        /// <summary>
        /// Returns one lower-case clause ending in a comma, taken from the first condition that
        /// holds in a fixed order: interior, heat, night, rain, snow, biome. Each condition that
        /// holds returns at once, so a campfire at night always yields a fire line and a night in
        /// the rain always yields a night line.
        /// </summary>
        private static string GetObservation(Character npc, Player player, bool es)
        {
            // Uses the NPC's position, then the player's, and falls back to Vector3.zero when both
            // are null. The interior test below needs the NPC itself, but the heat, weather and
            // biome tests use this position whichever source it came from.
            Vector3 pos = (UnityEngine.Object)npc != (UnityEngine.Object)null ? npc.transform.position : ((UnityEngine.Object)player != (UnityEngine.Object)null ? player.transform.position : Vector3.zero);

            // 1. Interior / Dungeons
            if ((UnityEngine.Object)npc != (UnityEngine.Object)null && npc.InInterior())
            {
                // The interior, fire, night, rain and snow tables are built anew on each call that
                // reaches them. Each is indexed by its own Length just like the static tables.
                string[] interiorQuotes;
                if (es)
                {
                    interiorQuotes = new[]
                    {
                        "el eco en estos pasadizos de piedra húmeda delata cualquier paso descuidado,",
                        "el aire encerrado de estas catacumbas apesta a huesos antiguos y humedad rancia,",
                        "en la penumbra de estas criptas cada esquina puede esconder una trampa mortal,",
                    };
                }
                else
                {
                    interiorQuotes = new[]
                    {
                        "the echo through these damp stone vaults betrays any careless step,",
                        "the stale air of these catacombs reeks of ancient bones and rotten damp,",
                        "in the murky gloom of these crypts every corner may hide a lethal ambush,",
                    };
                }
                // Returning here skips every outdoor test, so weather and biome never colour lines
                // spoken indoors.
                return interiorQuotes[UnityEngine.Random.Range(0, interiorQuotes.Length)];
            }

            // 2. Fire / Campfire nearby
            EffectArea fireArea = EffectArea.IsPointInsideArea(pos, EffectArea.Type.Heat, 4.5f);
            // The lookup above searches for a Heat effect area within 4.5 units of pos. Any such
            // area, not only a campfire, selects the fire lines.
            if ((UnityEngine.Object)fireArea != (UnityEngine.Object)null)
            {
                string[] fireQuotes;
                if (es)
                {
                    fireQuotes = new[]
                    {
                        "el calor de estas brasas es el mejor consuelo tras horas de marcha forzada,",
                        "el crepitar del fuego mantiene a raya a las bestias que merodean en la oscuridad,",
                        "no hay nada más gratificante que secarse las botas y oler madera de pino ardiendo,",
                        "las llamas dan calor al cuerpo y ahuyentan las pesadillas de la noche salvaje,",
                    };
                }
                else
                {
                    fireQuotes = new[]
                    {
                        "the radiant heat of these embers is the finest solace after miles of hard march,",
                        "the crackling hearth holds at bay every hungry prowler lurking in the dark,",
                        "nothing beats drying sodden boots to the rich fragrance of burning pine,",
                        "these leaping flames warm weary bones and chase off the terrors of the wild,",
                    };
                }
                return fireQuotes[UnityEngine.Random.Range(0, fireQuotes.Length)];
            }

            // 3. Night
            if (WorldProbe.IsNight())
            {
                // Night lines are reached only when there is no interior and no heat area nearby.
                // Resting by a fire at night therefore still gives fire lines.
                string[] nightQuotes;
                if (es)
                {
                    nightQuotes = new[]
                    {
                        "la noche en estas tierras salvajes despierta horrores que el sol prefiere sepultar,",
                        "cuando cae la penumbra los ojos brillantes de los cazadores nocturnos vigilan la espesura,",
                        "la luna ilumina las copas de los árboles pero las sombras en el suelo ocultan garras afiladas,",
                        "en plena oscuridad cualquier crujido de ramas puede ser un depredador al acecho,",
                    };
                }
                else
                {
                    nightQuotes = new[]
                    {
                        "nightfall in these unmapped wilds awakens horrors the sun prefers to bury,",
                        "as gloaming settles, the gleaming eyes of night hunters stalk through the thicket,",
                        "the moon silvers the canopy yet pitch shadows on the forest floor veil razor claws,",
                        "in dead of night any snapped twig could be a predator ready to pounce,",
                    };
                }
                return nightQuotes[UnityEngine.Random.Range(0, nightQuotes.Length)];
            }

            // 4. Weather: Rain / Storm
            int weather = WorldProbe.Weather();
            // Only weather codes 1 and 2 have lines of their own. Any other value returned by
            // WorldProbe.Weather falls through to the biome lines.
            if (weather == 1)
            {
                string[] rainQuotes;
                if (es)
                {
                    rainQuotes = new[]
                    {
                        "esta lluvia implacable empapa las capas, afloja las cuerdas de los arcos y entumece los dedos,",
                        "los truenos retumban en el cielo recordándonos que Thor vigila desde las nubes cargadas,",
                        "el lodo se pega a las botas y cada paso cuesta el doble con este aguacero encima,",
                    };
                }
                else
                {
                    rainQuotes = new[]
                    {
                        "this driving deluge soaks cloaks, slackens bowstrings and chills fingers to the bone,",
                        "thunder rumbles overhead reminding us that Thor commands the tempest,",
                        "thick mud clings heavy to our boots and every stride costs double in this torrent,",
                    };
                }
                return rainQuotes[UnityEngine.Random.Range(0, rainQuotes.Length)];
            }

            // 5. Weather: Snow / Blizzard
            if (weather == 2)
            {
                // Tested after rain, so a code of 1 never reaches here. A value of 2 reaches here
                // only when there is no interior, no heat and no night.
                string[] snowQuotes;
                if (es)
                {
                    snowQuotes = new[]
                    {
                        "el viento gélido cala hondo en los pulmones y la escarcha cubre el metal de las armas,",
                        "en esta ventisca helada quien se detiene a descansar se arriesga a convertirse en estatua de hielo,",
                        "la nieve cubre las huellas con rapidez y el frío adormece los reflejos si no te mantienes en movimiento,",
                    };
                }
                else
                {
                    snowQuotes = new[]
                    {
                        "the bitter gale stabs sharp into lungs and biting frost coats every inch of mail,",
                        "in such a blinding blizzard, whoever halts to rest risks becoming a statue of ice,",
                        "swirling drifts bury fresh tracks instantly and the frost numbs reflexes if you stay still,",
                    };
                }
                return snowQuotes[UnityEngine.Random.Range(0, snowQuotes.Length)];
            }

            // 6. Biome Hazards
            Heightmap.Biome biome = Heightmap.Biome.Meadows;
            // Meadows is the starting value, so the biome lookup is skipped both when no
            // WorldGenerator exists and when pos is exactly Vector3.zero. The meadows line is then
            // returned. A real position at the origin is treated the same way as a missing one.
            if ((object)WorldGenerator.instance != null && pos != Vector3.zero)
            {
                biome = WorldGenerator.instance.GetBiome(pos);
            }

            // Each listed biome has a single fixed sentence per language, so biome lines never
            // vary from call to call. Meadows, and any biome value without a case here, fall to
            // the default.
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:
                    return es ? "el Bosque Negro está plagado de enanos grises rencorosos y trolls que arrancan abetos como mazas," : "the Black Forest crawls with spiteful greydwarfs and trolls wielding uprooted firs as clubs,";

                case Heightmap.Biome.Swamp:
                    return es ? "las aguas putrefactas del pantano ocultan sanguijuelas voraces y draugrs sedientos de sangre," : "the murky swamp muck hides ravenous leeches and ancient draugr thirsting for fresh blood,";

                case Heightmap.Biome.Mountain:
                    return es ? "estas cumbres escarpadas pertenecen a las manadas de lobos hambrientos y dragones de hielo," : "these jagged peaks belong solely to starving wolf packs and ancient frost drakes,";

                case Heightmap.Biome.Plains:
                    return es ? "las llanuras doradas parecen tranquilas hasta que escuchas la risa chillona de los fulings en la hierba alta," : "these golden plains look serene until the shrill cackle of fulings echoes through the tall grass,";

                case Heightmap.Biome.Mistlands:
                    return es ? "la niebla espesa de estas tierras oculta insectos colosales tejiendo redes entre los riscos," : "the dense mist shrouds colossal horrors spinning razor webs amidst the towering crags,";

                case Heightmap.Biome.AshLands:
                    return es ? "el suelo calcinado y las lluvias de brasas convierten cada paso en un duelo contra el fuego," : "the scorched soil and burning ember rains make every single stride a duel against the flames,";

                case Heightmap.Biome.Ocean:
                    return es ? "el mar embravecido esconde leviatanes y monstruos marinos listos para quebrar cualquier casco de madera," : "the churning waves conceal leviathans and deep serpents eager to splinter wooden hulls,";

                default:
                    // Also returned whenever the biome lookup was skipped, so an NPC and player
                    // that are both null always get this meadows line.
                    return es ? "las verdes praderas transmiten paz, pero no hay que confiarse con los jabalíes enfurecidos," : "the green meadows feel tranquil, yet one should never drop guard against feral boars,";
            }
        }

        /// <summary>
        /// Openers end in an ellipsis, a question mark or "que"/"that". They are therefore followed
        /// directly by a lower-case observation or tale in templates 0, 1 and 3.
        /// </summary>
        private static readonly string[] OpenersEs = new[]
        {
            "Oye camarada...", "Fíjate bien en esto...", "¿Sabes una cosa?", "Por las barbas de Odín...",
            "Mira a tu alrededor...", "Dicen los viejos escaldos que...", "Entre tú y yo...", "Si me preguntas a mí...",
            "A decir verdad...", "Escucha con atención...", "Nunca me canso de repetir que...",
            "Tenía un extraño presentimiento, pero...", "Por el martillo de Thor...", "No te lo vas a creer, pero...",
            "Pase lo que pase en este viaje...", "Un viejo guerrero del gremio me enseñó que...",
            "Afilando el hacha pensaba que...", "Dicen las runas talladas en piedra que...",
            "Valheim tiene mil maneras de ponerte a prueba, y...", "Si los cuervos guardan silencio es porque...",
            "Agradezco tener buena compañía porque...", "Mientras quede flujo de batalla en el pecho...",
            "Bajo la mirada de los dioses...", "Cada cicatriz cuenta una historia, pero...",
            "No hay sendero fácil para un aventurero en estas tierras...", "A veces la prudencia salva más vidas que el escudo, aunque...",
            "Antes de que el destino reclame nuestros nombres...", "Cuentan en las tabernas del gremio que...",
            "Si algo he aprendido cazando por el mundo es que...", "Por la gloria del Valhalla...",
        };

        private static readonly string[] OpenersEn = new[]
        {
            "Listen well, friend...", "Mark my words...", "You know what?", "By Odin's raven...",
            "Look around us...", "Old skalds used to say that...", "Between you and me...", "If you ask my counsel...",
            "Truth be told...", "Heed this closely...", "I never tire of saying that...",
            "I had an ill foreboding, yet...", "By Thor's mighty hammer...", "You wouldn't believe it, but...",
            "Whatever comes next on this trail...", "An old guild veteran taught me that...",
            "While honing my axe I was thinking that...", "The carved runes tell us that...",
            "Valheim tests the stoutest heart, and...", "When the ravens fall silent...",
            "I am grateful for stout company because...", "While battle aura still warms the blood...",
            "Under the watchful eyes of the Aesir...", "Every scar tells a saga, but...",
            "There are no easy trails for an adventurer in this realm...", "Patience saves more lives than a shield, yet...",
            "Before fate claims our names in song...", "They tell tales in guild meadhalls that...",
            "If roaming these wilds taught me anything, it's that...", "For the glory of Valhalla...",
        };

        /// <summary>
        /// Tales start in lower case and carry no ending punctuation, because they always sit in
        /// the middle of a sentence, after an opener or a connector word and before the comma Build
        /// adds.
        /// </summary>
        private static readonly string[] TalesEs = new[]
        {
            "un anciano cazador juraba que vio a un ciervo fantasmal guiar a los perdidos hacia un tesoro oculto",
            "mi abuelo me enseñó que el secreto para vencer a una bestia es esperar su embestida y castigar el flanco con el Estilo del Agua",
            "en mi primera expedición gasté veinte flechas contra una sombra que resultó ser un abeto movido por el viento",
            "los enanos grises huyen despavoridos cuando el fuego crepita alto y el humo huele a resina fresca",
            "vi a un marinero jurar por los mares que una serpiente marina partió su barca de un solo coletazo",
            "en el gran salón del gremio apostaron cincuenta monedas a que nadie cazaba un Lox a mano limpia",
            "ningún troll de bosque resiste tres golpes bien plantados si sabes rodar bajo su mazo a tiempo",
            "un chamán me dijo que las raíces de Yggdrasil susurran secretos a quien medita en silencio junto al agua para nutrir su maná",
            "siempre guardo una piedra de afilar bendecida en el cinto para que el acero nunca pierda su mordida",
            "aún conservo la marca en el brazo de cuando intenté quitarle un trozo de carne a un lobo de dos estrellas",
            "un herrero sabio me decía que el mejor bronce se forja con paciencia y carbón de roble añejo",
            "recuerdo una noche en que resistimos cinco oleadas de esqueletos cantando viejos himnos de guerra",
            "en las islas lejanas dicen que quien bebe hidromiel de bayas antes de la batalla jamás siente miedo",
            "vi a dos gigantes disputarse un peñasco durante horas hasta que ambos cayeron exhaustos por la colina",
            "las valquirias no buscan a quienes mueren de viejos en la cama, sino a los que caen con el arma en alto",
            "un explorador me contó que en lo profundo de las nieblas habitan reinas con alas de acero y caparazón de piedra",
            "no hay banquete más dulce que el asado de jabalí tras tres días marchando bajo la lluvia implacable",
            "algunos creen que la magia es veneno de cobardes, pero una bola de fuego sin conjuro abre cualquier camino",
            "mi primer maestro de armas me hizo cargar troncos de pino colina arriba para forjar piernas de hierro y despertar el Touki",
            "si encuentras una tumba con runas antiguas, inclina la cabeza antes de levantar la losa sagrada",
            "el viento del norte siempre trae recuerdos de aquellos compañeros que quedaron para siempre en la nieve",
            "un buen escudo no solo frena el golpe, también desequilibra al enemigo si ejecutas la postura de contraataque perfecta",
            "en la taberna del puerto conocí a un tuerto que afirmaba haber jugado a los dados con el mismísimo Odín",
            "el oro no sirve de nada en el bosque si tus botas están rotas y no te queda madera seca para encender fuego",
            "siempre es mejor compartir el último mendrugo de pan con un amigo que marchar solo hacia el abismo",
            "un espadachín del Norte intentó arrojar su espada contra la embestida de un lox y terminó corriendo desnudo entre los matorrales",
            "los sabios dicen que dominar el flujo de batalla requiere años de disciplina, pero el miedo a un troll te lo enseña en tres segundos",
            "en el tablón de anuncios del gremio nadie quiere aceptar las misiones del pantano porque la ropa nunca vuelve a oler bien",
            "aquel mago juraba que podía predecir el clima invocando nubes, pero casi provoca un rayo que le quemó la capa",
        };

        private static readonly string[] TalesEn = new[]
        {
            "an elder huntsman swore he saw a spectral stag guide wanderers straight toward buried treasure",
            "my grandsire taught me the secret to slaying any beast is waiting for its lunge and punishing the flank with the Water God Style",
            "on my first voyage I wasted twenty arrows on a shadow that turned out to be a pine bough swaying in the gale",
            "the greydwarfs scatter in terror whenever fire roars high and the smoke smells of fresh resin",
            "I saw a sailor swear by the deep that a serpent crushed his karve with a single whip of its tail",
            "in the great meadhall they wagered fifty silver coins that no soul could wrestle a Lox barehanded",
            "no forest troll survives three solid strikes if you roll beneath his crushing trunk in time",
            "a wise shaman claimed that Yggdrasil's roots whisper forgotten sagas to whoever meditates beside still waters to expand mana",
            "I always keep a blessed whetstone at my belt so cold steel never loses its razor bite",
            "I still bear the claw mark on my forearm from trying to snatch raw venison from a two-star wolf",
            "a master smith once told me the finest bronze is forged with stubborn patience and seasoned oak coal",
            "I recall a pitch-black night where we held off five skeletal hordes by bellowing ancient war chants",
            "on the outer isles they say whoever drinks berry mead before clash of arms forgets all dread",
            "I watched two giants hurl boulders at each other for hours until both tumbled exhausted down the crag",
            "the Valkyries seek not those who perish frail in bed, but those who fall with blade gripped tight",
            "a scout spoke of dread queens nesting deep in the mist with wings of forged chitin and claws of iron",
            "no feast tastes sweeter than spit-roasted boar after three grueling days marching through driving rain",
            "some call sorcery a coward's craft, yet an incantation-free fireball carves a path through any ambush",
            "my first weapons master made me haul pine logs uphill until my legs turned into solid granite and awakened my Battle Aura",
            "if you unearth an ancient cairn marked with runes, bow your head before prying the slab open",
            "the north wind ever brings whispers of fallen comrades who sleep forever beneath mountain drifts",
            "a true shield does more than stop an axe; parry at the precise heartbeat and the foe stumbles helpless",
            "in the harbor alehouse I met a one-eyed wanderer who claimed he played dice with the Allfather himself",
            "piles of silver buy nothing in the wild if your boots are shredded and your tinder is soaked",
            "it is ever wiser to share your last crust of bread with a brother than to march solitary into the dark",
            "a North God swordsman tried throwing his broadsword at a charging lox and ended up sprinting naked through the briars",
            "the sages say mastering Battle Aura demands decades of discipline, yet staring down a wild troll teaches it to you in three heartbeats",
            "nobody at the guild notice board ever touches swamp contracts because leather armor never truly loses that stench",
            "that visiting conjurer claimed he could forecast the weather with cloud spells, yet only managed to singe off his own cloak",
        };

        /// <summary>
        /// Closers start in lower case and always come last, and each one ends with a full stop or
        /// an exclamation mark that finishes the composed sentence.
        /// </summary>
        private static readonly string[] ClosersEs = new[]
        {
            "así que mantén los ojos bien abiertos y el escudo arriba.", "pero mientras estemos hombro con hombro, ningún enemigo nos hará retroceder.",
            "y más vale que tengas buen filo en esa arma cuando llegue la hora.", "al menos hasta que encontremos la próxima jarra de hidromiel bien fría.",
            "así que vigila mi espalda y yo cuidaré la tuya con mi vida.", "aunque si me preguntas, prefiero dormir caliente junto a las brasas.",
            "y que los dioses nos juzguen si dudamos un solo segundo ante el peligro.", "¡que continúe la cacería y la gloria sea nuestra!",
            "así que apresuremos el paso antes de que caiga la noche cerrada.", "pero bueno, para eso elegimos la senda de los guerreros errantes.",
            "¡brindemos por seguir con vida y con ganas de pelea un día más!", "y no pienso dejar que ninguna alimaña nos arruine la jornada.",
            "así que prepárate para lo que sea que aguarde tras esa colina.", "un trago largo de licor fuerte nos devolvería las fuerzas al instante.",
            "¡por Odín, que tiemblen los monstruos al escuchar nuestros pasos!", "y recuerda: un guerrero sereno vale por diez hombres furiosos.",
            "así que afila tu coraje tanto como tu acero.", "pero ya habrá tiempo de descansar cuando estemos en los salones de oro.",
            "y que el trueno guíe nuestros golpes cuando retumbe el combate.", "así que mantén el paso firme y no te desvíes del sendero.",
            "¡nada supera la emoción de una buena batalla ganada con honor!", "y si caemos, que los bardos tengan versos de sobra para cantar nuestra hazaña.",
            "así que aprieta las correas del jubón y no bajes la guardia.", "pero de momento, respira hondo y disfruta del aire libre.",
            "¡que los vientos soplen siempre a nuestro favor!",
        };

        private static readonly string[] ClosersEn = new[]
        {
            "so keep both eyes wide open and your shield held high.", "but as long as we stand shoulder to shoulder, no foe shall yield us ground.",
            "and you had best keep a lethal edge on that blade when the hour comes.", "at least until we track down the next foaming flagon of mead.",
            "so watch my flank and I shall guard yours with my life.", "though if you ask me, I'd rather snooze warm beside glowing embers.",
            "and may the Aesir judge us if we hesitate for a breath before danger.", "let the hunt surge forward and let glory be ours!",
            "so let us make good haste before total pitch covers the trail.", "well, that is precisely why we chose the wandering warrior's path.",
            "cheers to surviving and craving another glorious fray today!", "and I won't suffer any scoundrel or beast ruining this march.",
            "so steady your resolve for whatever lurks beyond that crest.", "a hearty horn of barley mead would restore our vigor in a heartbeat.",
            "by the Allfather, let the beasts tremble at the tread of our boots!", "and remember: a calm warrior outfights ten berserkers in a storm.",
            "so hone your courage as keenly as your cold iron.", "plenty of time to sleep once we feast in the golden halls above.",
            "and may Thor's thunder guide our swings when the clash begins.", "so plant your boots firmly and never stray from the course.",
            "nothing matches the thrill of a hard-fought victory won with honor!", "and should we fall, let the skalds have plenty of stanzas to sing of us.",
            "cinch your leather tight and keep your guard raised.", "but for now, draw a deep breath and relish the open wild.",
            "may fair winds ever fill our sails and our spirits!",
        };
    }
}
