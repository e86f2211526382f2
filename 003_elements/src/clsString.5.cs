/*
 * Maps a processor name string to a year, returned as a four-digit string. It lowercases the name
 * and runs it through a long sequence of substring tests, grouped under family words such as
 * opteron, pentium, atom, celeron, xeon and core. Every test is an independent if, so each
 * matching test fires in source order and the last one to match decides the result. A test that
 * refines a broader prefix only takes effect when it comes after that prefix. The method is static
 * and keeps no state beyond its parameters and locals.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.Eventing.Reader;
using TracesAndDeliveries;

namespace elements
{
    public partial class clsString
    {

        /// <summary>
        /// Decides the year in three phases. The result starts as "" or "unknown" depending on the
        /// raw name, the family blocks overwrite it on every matching substring, and a final check
        /// fills in t2500 if nothing matched. lsName must not be null: a null passes the
        /// empty-string test and then has ToLower called on it.
        /// </summary>
        public static string GetProcessorYear(string lsName, string lsDescription = "")
        {
            // An empty name leaves this value as the result. It is replaced by "unknown" only when
            // the name has content, which keeps an empty name distinguishable from an unrecognised
            // one.
            string pbResult = "";
            // The comparison runs before lowercasing and is against "" only, so a name of just
            // spaces counts as non-empty and starts as "unknown". Every later match overwrites
            // this value, and the final t2500 check looks for it unchanged.
            if (lsName != "")
            {
                pbResult = "unknown";
            }

            // The name is lowercased once here. Every fragment it is compared with is lowercase or
            // wrapped in ToLower, so matching ignores case. For example "Intel(R) Core(TM)
            // i5-4690K CPU" becomes "intel(r) core(tm) i5-4690k cpu".
            lsName = lsName.ToLower();

            //Some AMD processors
            if (lsName.Contains("amd") && lsName.ToLower().Contains("e-450")) { pbResult = "2011"; }
            // The amd test above needs both "amd" and "e-450", but opteron is tested on its own
            // without requiring "amd". The leading space in " 41" and " 61" ties the match to a
            // number that starts a word, so "opteron(tm) processor 6174" gives 2010.
            if (lsName.Contains("opteron"))
            {
                if (lsName.Contains(" 41") || lsName.Contains(" 61")) { pbResult = "2010"; }
            }



            // Any name containing "pentium" starts at 2010. A name containing "pentium", "core"
            // and "dual", such as "pentium(r) dual-core cpu e5700", is later overwritten to 2007
            // by the core block.
            if (lsName.Contains("pentium"))
            {
                pbResult = "2010";
                // Only g32 or g33 lift a pentium to 2013. For "pentium(r) cpu g3220" the outer
                // assignment gives 2010 and this test then gives 2013.
                if (lsName.Contains("g33") || lsName.Contains("g32"))
                {
                    pbResult = "2013";
                }
            }
            // Atom needs both the family word and the exact e3845 fragment. Other atom names fall
            // through to the later blocks and end as "unknown" unless one of those matches them.
            if (lsName.Contains("atom") && lsName.Contains("e3845")) { pbResult = "2013"; }

            // Within the celeron block the tests run top to bottom and the last match wins, so a
            // name that hits more than one fragment takes the later year.
            if (lsName.Contains("celeron"))
            {
                // Leading spaces keep these three-digit models from matching inside longer
                // numbers. "celeron(r) cpu 420 @ 1.60ghz" contains " 420" and gives 2007.
                if (lsName.Contains(" 220") || lsName.Contains(" 420") || lsName.Contains(" 430") || lsName.Contains(" 440") || lsName.Contains(" 450")) { pbResult = "2007"; }

                // The e-prefixed fragments have no leading space and match anywhere in the name.
                // For example, "celeron(r) cpu e1400" contains "e14" and gives 2008.
                if (lsName.Contains("e12") || lsName.Contains("e14") || lsName.Contains("e15") || lsName.Contains("e16")) { pbResult = "2008"; }
                // e32 to e35 give 2010, as does g11 below. "celeron(r) cpu e3300" contains "e33",
                // no later fragment in the block matches it, and it ends at 2010.
                if (lsName.Contains("e32") || lsName.Contains("e33") || lsName.Contains("e34") || lsName.Contains("e35")) { pbResult = "2010"; }
                if (lsName.Contains("g11")) { pbResult = "2010"; }
                // "g4" and "g5" are only two characters long, so they match any g4 or g5 model.
                // "celeron(r) cpu g470" gives 2012. A "g16" name is not affected, since it
                // contains neither.
                if (lsName.Contains("g4")) { pbResult = "2012"; }
                if (lsName.Contains("g5")) { pbResult = "2012"; }
                if (lsName.Contains("g16")) { pbResult = "2013"; }

                // "celeron(r) cpu j1900" contains "j19" and ends at 2013, because no later
                // fragment in the block matches it.
                if (lsName.Contains("j17") || lsName.Contains("j18") || lsName.Contains("j19")) { pbResult = "2013"; }
                if (lsName.Contains("j30") || lsName.Contains("j31")) { pbResult = "2016"; }

                // g18 and g39 are tested after g4, g5 and g16 but share no prefix with them. j33
                // below gives 2016 like j30 and j31.
                if (lsName.Contains("g18")) { pbResult = "2014"; }
                if (lsName.Contains("g39")) { pbResult = "2016"; }
                if (lsName.Contains("j33")) { pbResult = "2016"; }
                // The fragment carries a leading space, so "n34" must start a word in the name.
                if (lsName.Contains(" n34")) { pbResult = "2016"; }
                // "j4105" contains none of the shorter j fragments above, so only this test
                // decides it, at 2017. j4025 and j4125 are decided by the next test, at 2019.
                if (lsName.Contains("j4005") || lsName.Contains("j4105")) { pbResult = "2017"; }
                if (lsName.Contains("j4025") || lsName.Contains("j4125")) { pbResult = "2019"; }


            }


            //Intel Xeons
            if (lsName.Contains("xeon"))
            {
                // Inside the xeon block the checks run in order and overwrite each other. "2225"
                // and "5160" have no separator and match those digits anywhere in the name.
                if (lsName.Contains("2225")) { pbResult = "2009"; }
                if (lsName.Contains("5160")) { pbResult = "2009"; }
                // This fragment needs a leading space, so "xeon(r) cpu w3520" gives 2009.
                if (lsName.Contains(" w35")) { pbResult = "2009"; }

                // These fragments have a hyphen directly after "e", which the e3-, e5- and e7-
                // tests below do not. The two groups therefore never match the same text: "xeon(r)
                // e-2176g cpu" gives 2018.
                if (lsName.Contains("e-21")) { pbResult = "2018"; }
                if (lsName.Contains("e-22")) { pbResult = "2019"; }

                // The first three fragments need a leading space and "l55" does not. "xeon(r) cpu
                // e5520" contains " e55" and gives 2009.
                if (lsName.Contains(" e55") || lsName.Contains(" x55") || lsName.Contains(" w55") || lsName.Contains("l55")) { pbResult = "2009"; }



                // Each E-series branch sets a base year from the family prefix and then lets a
                // version suffix replace it. The version tests are plain substrings, so "v2"
                // anywhere in the name counts. A name with "e3-11" and "v2" goes from 2012 to
                // 2013.
                if (lsName.Contains("e3-11"))
                {
                    pbResult = "2012";
                    if (lsName.Contains("v2")) { pbResult = "2013"; }
                }
                // Trace for "xeon(r) cpu e3-1230 v3 @ 3.30ghz": e3-12 gives 2011, v2 does not
                // match, v3 gives 2013, and nothing later in the branch matches. v4 and v5 both
                // map to 2015.
                if (lsName.Contains("e3-12"))
                {
                    pbResult = "2011"; if (lsName.Contains("v2")) { pbResult = "2012"; }
                    if (lsName.Contains("v3")) { pbResult = "2013"; }
                    if (lsName.Contains("v4")) { pbResult = "2015"; }
                    if (lsName.Contains("v5")) { pbResult = "2015"; }
                    if (lsName.Contains("v6")) { pbResult = "2017"; }

                }
                // e3-15 has only v5 and v6 refinements. Any other e3-15 name stays at the 2011
                // base.
                if (lsName.Contains("e3-15"))
                {
                    pbResult = "2011";
                    if (lsName.Contains("v5")) { pbResult = "2015"; }
                    if (lsName.Contains("v6")) { pbResult = "2015"; }
                }
                // e3-16 follows the same base-then-version pattern, with its own years.
                if (lsName.Contains("e3-16"))
                {
                    pbResult = "2012";
                    if (lsName.Contains("v2")) { pbResult = "2013"; }
                    if (lsName.Contains("v3")) { pbResult = "2014"; }
                    if (lsName.Contains("v4")) { pbResult = "2016"; }
                }
                // The e5 prefixes 16, 24, 26 and 46 share one branch and one year table. "xeon(r)
                // cpu e5-2670 v2" matches e5-26 for 2012, then v2 for 2013.
                if (lsName.Contains("e5-16") || (lsName.Contains("e5-24") || lsName.Contains("e5-26") || lsName.Contains("e5-46")))
                {
                    pbResult = "2012";
                    if (lsName.Contains("v2")) { pbResult = "2013"; }
                    if (lsName.Contains("v3")) { pbResult = "2014"; }
                    if (lsName.Contains("v4")) { pbResult = "2016"; }
                }
                // The e7 prefixes 28, 48 and 88 use a separate table, in which v2 maps to 2014 and
                // v3 to 2015.
                if (lsName.Contains("e7-28") || lsName.Contains("e7-48") || lsName.Contains("e7-88"))
                {
                    pbResult = "2011";
                    if (lsName.Contains("v2")) { pbResult = "2014"; }
                    if (lsName.Contains("v3")) { pbResult = "2015"; }
                    if (lsName.Contains("v4")) { pbResult = "2016"; }

                }
                // x56 is tested after the E-series branches, so it overwrites the result of any of
                // them whose name also contains it.
                if (lsName.Contains("x56")) { pbResult = "2010"; }

                // The tier words are the last tests in the block and overwrite every earlier Xeon
                // result. "xeon(r) gold 6130 cpu" gives 2017, and any xeon name with "silver"
                // gives 2019.
                if (lsName.Contains("silver")) { pbResult = "2019"; }
                if (lsName.Contains("gold")) { pbResult = "2017"; }
                if (lsName.Contains("platinum")) { pbResult = "2017"; }
            }
            // Any name containing "core" enters this block, including names already matched above
            // such as a "pentium(r) dual-core" name, so its results overwrite theirs.
            if (lsName.Contains("core"))
            {
                // lbFound records whether one of the four word tests matched. When it is set, both
                // the model table and the t7400 fallback are skipped.
                bool lbFound = false;

                // "dual" and "duo" both give a 2007 base, and "quad" and "extreme" give 2008. The
                // tests are independent, so a name containing several of these words takes the
                // year of the last one.
                if (lsName.Contains("dual")) { pbResult = "2007"; lbFound = true; }
                // Only e8400 refines the duo case. "intel(r) core(tm)2 duo cpu e8400 @ 3.00ghz"
                // goes from 2007 to 2008, while other duo names stay at 2007.
                if (lsName.Contains("duo")) { pbResult = "2007"; if (lsName.Contains("e8400")) { pbResult = "2008"; } lbFound = true; }
                if (lsName.Contains("quad")) { pbResult = "2008"; lbFound = true; }
                if (lsName.Contains("extreme")) { pbResult = "2008"; lbFound = true; }

                // From here to the end of the block is a flat list of independent substring tests.
                // A shorter fragment such as "i7-8700" also matches "i7-8700t", so a suffixed
                // entry must come after its shorter prefix to win.
                if (lbFound == false)
                {
                    // Each literal is passed through ToLower so it can be written in the model's
                    // usual capitals and still compare against the lowercased name. This first i3
                    // group gives 2010.
                    if (lsName.Contains("i3-530".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-540".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-550".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-560".ToLower())) { pbResult = "2010"; }

                    // No separator follows the fragment, so "i3-2100" also matches "i3-2100t".
                    // "i3-2120t" is hit by both the plain and the T entry, and both give 2011.
                    if (lsName.Contains("i3-2100".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2102".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2120".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2120T".ToLower())) { pbResult = "2011"; }

                    // In this group the plain fragments carry different years: i3-3220 gives 2012,
                    // while i3-3210, i3-3245 and i3-3250 give 2013.
                    if (lsName.Contains("i3-3210".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-3220".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-3245".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-3250".ToLower())) { pbResult = "2013"; }


                    // "i3-4340te" is set by its TE entry alone, because no plain i3-4340 entry
                    // exists. "i3-6100te" first matches i3-6100 and then i3-6100TE, both giving
                    // 2015.
                    if (lsName.Contains("i3-4130".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-4150".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i3-4160".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i3-4170".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-4330".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-4340TE".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i3-4360T".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i3-4370T".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-6098P".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-6100".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-6100TE".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-6300".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-7100".ToLower())) { pbResult = "2017"; }
                    // i3-8100 gives 2017. The F and T entries that follow overwrite it with 2019
                    // and 2018, and further down the B and H entries give 2018 for their suffixes.
                    if (lsName.Contains("i3-8100".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i3-8100F".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-8100T".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i3-8350K".ToLower())) { pbResult = "2017"; }

                    // Every i3-9100 suffix here carries the same year, 2019, so their order does
                    // not change the result.
                    if (lsName.Contains("i3-9100".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-9100E".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-9100F".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-9100TE".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-9300".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-9350KF".ToLower())) { pbResult = "2019"; }


                    // i3-10100 gives 2020. None of the i3 fragments above is a prefix of it, so no
                    // earlier entry interferes.
                    if (lsName.Contains("i3-10100".ToLower())) { pbResult = "2020"; }



                    // This first desktop i5 group gives 2010, except i5-750, which gives 2009.
                    if (lsName.Contains("i5-650".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-655K".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-660".ToLower())) { pbResult = "2010"; }
                    // This test needs only "i5" and "660" somewhere in the name. It therefore also
                    // accepts a name whose model number is not joined to the brand by a hyphen,
                    // such as "core(tm) i5 cpu 660 @ 3.33ghz".
                    if (lsName.Contains("i5") && lsName.Contains("660")) { pbResult = "2010"; }
                    if (lsName.Contains("i5-661".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-670".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-680".ToLower())) { pbResult = "2010"; }
                    // i5-750 gives 2009, and the S entry right after it overwrites that with 2010
                    // for "i5-750s".
                    if (lsName.Contains("i5-750".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i5-750S".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-760".ToLower())) { pbResult = "2010"; }

    
                    // i5-2500 has no suffix, so "i5-2500k" and "i5-2500s" also get 2011 here.
                    // i5-2550K is a different string and is set on its own to 2012.
                    if (lsName.Contains("i5-2300".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2310".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2320".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2380P".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-2390T".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2400".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2405S".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2450P".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-2500".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2550K".ToLower())) { pbResult = "2012"; }


                    // i5-3570 gives 2012, and its K, S and T entries repeat that year, so each of
                    // those names ends at 2012.
                    if (lsName.Contains("i5-3330".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3340".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-3350P".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3450".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3450S".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3470".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3550".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3570".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3570K".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3570S".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3570T".ToLower())) { pbResult = "2012"; }


                    // The year here depends on the model: i5-4460, i5-4590 and i5-4690 give 2014,
                    // and the others give 2013. "intel(r) core(tm) i5-4690k cpu @ 3.50ghz" matches
                    // i5-4690 and then i5-4690K, both 2014.
                    if (lsName.Contains("i5-4430".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4440".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4460".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4570".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4590".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4670".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4690".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4690K".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4690S".ToLower())) { pbResult = "2014"; }



                    if (lsName.Contains("i5-5575R".ToLower())) { pbResult = "2015"; }

                
                    // i5-6400 also matches "i5-6400t", whose own entry repeats 2015. i5-6585R and
                    // i5-6685R are the two 2016 entries in this group.
                    if (lsName.Contains("i5-6400".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6402P".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6400T".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6500".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6500T".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6585R".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i5-6600".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6600K".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6600T".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6685R".ToLower())) { pbResult = "2016"; }


                    // i5-7400 gives 2017. i5-7600 is tested further down among the i7 entries and
                    // also gives 2017.
                    if (lsName.Contains("i5-7400".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-7640X".ToLower())) { pbResult = "2017"; }
       

                    // i5-8400 gives 2017, and its T entry below overwrites that to 2018. i5-8600
                    // gives 2018, but "i5-8600k" is set back to 2017 by its own entry.
                    if (lsName.Contains("i5-8400".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-8400T".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8500".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8500T".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8600".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8600T".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8600K".ToLower())) { pbResult = "2017"; }

                    // Trace for "i5-9600kf": i5-9600 gives 2019, i5-9600K gives 2018, and
                    // i5-9600KF restores 2019. Each shorter fragment is a prefix of the longer
                    // name, so all three entries fire in turn.
                    if (lsName.Contains("i5-9400".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-9500".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-9600".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-9600K".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-9600KF".ToLower())) { pbResult = "2019"; }
                    // i5-10400 gives 2020. It does not contain "i5-1040" followed by anything
                    // tested above.
                    if (lsName.Contains("i5-10400".ToLower())) { pbResult = "2020"; }


                    // Each S entry directly follows its plain model and overwrites 2009 with 2010,
                    // for example for "i7-860s".
                    if (lsName.Contains("i7-860".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-860S".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-870".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-870S".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-875K".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-880".ToLower())) { pbResult = "2010"; }
                    // i7-920 also matches "i7-920xm". That name gets 2008 here and then 2009 from
                    // its XM entry further down.
                    if (lsName.Contains("i7-920".ToLower())) { pbResult = "2008"; }
                    if (lsName.Contains("i7-930".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-940".ToLower())) { pbResult = "2008"; }
                    if (lsName.Contains("i7-950".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-960".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-965 XE".ToLower())) { pbResult = "2008"; }
                    if (lsName.Contains("i7-975 XE".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-970".ToLower())) { pbResult = "2010"; }
                    // "i7-980x" matches i7-980 for 2011 and then i7-980X for 2010. i7-990X is
                    // matched only by its own entry.
                    if (lsName.Contains("i7-980".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-980X".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-990X".ToLower())) { pbResult = "2011"; }


                    // i7-2600 also covers "i7-2600k" and "i7-2600s", and all of them end at 2011.
                    if (lsName.Contains("i7-2600".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2700K".ToLower())) { pbResult = "2011"; }


                    // i7-3770 covers the K, S and T names, all 2012. i7-3820 also matches
                    // "i7-3820qm", whose own entry further down repeats 2012.
                    if (lsName.Contains("i7-3770".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3770S".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3820".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3930K".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-3960X".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-3970X".ToLower())) { pbResult = "2012"; }

                    if (lsName.Contains("i7-4765T".ToLower())) { pbResult = "2013"; }
                    // i7-4770 also matches "i7-4770k" and "i7-4770hq". The HQ name is raised to
                    // 2014 by its own entry further down.
                    if (lsName.Contains("i7-4770".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4771".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4785T".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4790K".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4790S".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4820K".ToLower())) { pbResult = "2013"; }


                    // i7-5960 has no suffix, so any i7-5960 name gives 2014. i7-5775C is the 2015
                    // entry here.
                    if (lsName.Contains("i7-5775C".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-5820K".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-5930K".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-5960".ToLower())) { pbResult = "2014"; }


                    //Skylake
                    if (lsName.Contains("i7-6498".ToLower())) { pbResult = "2015"; }
                    // i7-6500 also matches "i7-6500u", which gets 2015 again from the U entry
                    // further down.
                    if (lsName.Contains("i7-6500".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6560".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6567".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6600".ToLower())) { pbResult = "2015"; }
                    // i7-6700 gives 2015 here and again in the later group. It also covers
                    // "i7-6700k" and "i7-6700hq".
                    if (lsName.Contains("i7-6700".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6700T".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6785R".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i7-6800K".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i7-6850K".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i7-6900".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i7-6950".ToLower())) { pbResult = "2016"; }



                    // i5-7600 sits between the i7 entries. No other fragment in the block contains
                    // "i5-7600", so its position does not affect its result.
                    if (lsName.Contains("i5-7600".ToLower())) { pbResult = "2017"; }
                
                    if (lsName.Contains("i7-7600".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-7700".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-7740X".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-7800X".ToLower())) { pbResult = "2017"; }
                    // i7-9800X is listed with this group and gives 2018.
                    if (lsName.Contains("i7-9800X".ToLower())) { pbResult = "2018"; }

                    // Trace for "intel(r) core(tm) i7-8700t cpu": i7-8700 gives 2017, then
                    // i7-8700T gives 2018. i7-8700K repeats 2017, and the later i7-8700B entry
                    // gives 2018 for its suffix.
                    if (lsName.Contains("i7-8700".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-8700T".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8700K".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-8086K".ToLower())) { pbResult = "2018"; }

                    // The order follows the same prefix pattern as the i5-9600 models. "i7-9700k"
                    // ends at 2018, and "i7-9700kf" goes 2019, 2018, 2019.
                    if (lsName.Contains("i7-9700".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-9700E".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-9700F".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-9700TE".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-9700K".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-9700KF".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-10700".ToLower())) { pbResult = "2020"; }



                    if (lsName.Contains("i9-7900X".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i9-7920X[2]".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i9 7940X".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i9 7960X".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i9 7980XE".ToLower())) { pbResult = "2017"; }

                    // i9-9820X gives 2018. i9-9880 follows with 2019 and matches any suffix after
                    // those digits.
                    if (lsName.Contains("i9-9820X".ToLower())) { pbResult = "2018"; }

                    if (lsName.Contains("i9-9880".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i9-9900X".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i9-9920X".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i9-9940X".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i9-9960X".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i9-9980XE".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i9-9990XE".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i9-9900".ToLower())) { pbResult = "2019"; }
                    // For "i9-9900k", i9-9900 gives 2019 and i9-9900K gives 2018. "i9-9900kf" and
                    // "i9-9900ks" are then set back to 2019 by their own entries.
                    if (lsName.Contains("i9-9900K".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i9-9900KF".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i9-9900KS".ToLower())) { pbResult = "2019"; }

                    if (lsName.Contains("i9-10900X".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i9-10900".ToLower())) { pbResult = "2020"; }





                    // These fragments have no i3, i5 or i7 part. They match names such as
                    // "core(tm) m-5y10" once lowercased, and M-5Y10 also covers "m-5y10c".
                    if (lsName.Contains("M-5Y10".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("M-5Y10c".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("M-5Y70".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("M-5Y71".ToLower())) { pbResult = "2014"; }
                    // The m3, m5 and m7 6Y entries all give 2015.
                    if (lsName.Contains("m3-6Y30".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("m5-6Y54".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("m5-6Y57".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("m7-6Y75".ToLower())) { pbResult = "2015"; }

                    if (lsName.Contains("m3-7Y30".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("m3-7Y32".ToLower())) { pbResult = "2014"; }

                    if (lsName.Contains("m3-8100Y".ToLower())) { pbResult = "2018"; }



                    // The suffix letters are part of each fragment here, so "i3-330m" and
                    // "i3-330e" are told apart. "i3-330um" is matched only by its own entry below.
                    if (lsName.Contains("i3-330E".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-330M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-350M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-370M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-380M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-390M".ToLower())) { pbResult = "2011"; }

                    if (lsName.Contains("i3-330UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i3-380UM".ToLower())) { pbResult = "2010"; }


                    // Only the exact lettered models in this list change the result. An i3-23xx
                    // name that is not listed keeps the year set earlier, or "unknown" if nothing
                    // matched.
                    if (lsName.Contains("i3-2310M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2312M".ToLower())) { pbResult = "2011"; }
                 
                    if (lsName.Contains("i3-2328M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-2330E".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2330M".ToLower())) { pbResult = "2011"; }
                 
                    if (lsName.Contains("i3-2348M".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-2350M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2357M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i3-2365M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-2367M".ToLower())) { pbResult = "2011"; }
   
                    if (lsName.Contains("i3-2370M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-2377M".ToLower())) { pbResult = "2012"; }
              
                    // i3-3120M is a prefix of "i3-3120me", so that name takes the M year first and
                    // then the value of its ME entry.
                    if (lsName.Contains("i3-3110M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-3120M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-3120ME".ToLower())) { pbResult = "2022"; }
                    if (lsName.Contains("i3-3130M".ToLower())) { pbResult = "2013"; }
              
                
                    // The UE entry follows the U entry, so an "i3-3217ue" name ends with the UE
                    // value.
                    if (lsName.Contains("i3-3217U".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i3-3217UE".ToLower())) { pbResult = "2022"; }
                    if (lsName.Contains("i3-3227U".ToLower())) { pbResult = "2013"; }

                    if (lsName.Contains("i3-4000M".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-4110M".ToLower())) { pbResult = "2014"; }

                    if (lsName.Contains("i3-4005U".ToLower())) { pbResult = "2013"; } //no date
                    if (lsName.Contains("i3-4025U".ToLower())) { pbResult = "2014"; } //no date

                    if (lsName.Contains("i3-4100U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-4120U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i3-4158U".ToLower())) { pbResult = "2013"; } //no date

                    // The Y and E entries carry their suffix. None of the desktop i3-41xx
                    // fragments above is a prefix of them, so the two sets never collide.
                    if (lsName.Contains("i3-4010Y".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-4030Y".ToLower())) { pbResult = "2014"; }

                    if (lsName.Contains("i3-4100E".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-4110E".ToLower())) { pbResult = "2014"; }



                    //Broadwell
                    if (lsName.Contains("i3-5005U".ToLower())) { pbResult = "2005"; }
                    if (lsName.Contains("i3-5010U".ToLower())) { pbResult = "2005"; }

                    if (lsName.Contains("i3-5015U".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-5020U".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-5157U".ToLower())) { pbResult = "2005"; }



                    //Skylake
                    if (lsName.Contains("i3-6100H".ToLower())) { pbResult = "2015"; }
                    // The i3-6100 entry above has already given "i3-6100h", "i3-6100e" and
                    // "i3-6100u" the year 2015, and these entries repeat it.
                    if (lsName.Contains("i3-6100E".ToLower())) { pbResult = "2015"; }
                    // i3-6006U and i3-6157U are the 2016 entries here.
                    if (lsName.Contains("i3-6006U".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i3-6100U".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i3-6157U".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i3-6167U".ToLower())) { pbResult = "2015"; }

                    //Kaby Lake

                    if (lsName.Contains("i3-7100H".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i3-7020U".ToLower())) { pbResult = "2018"; }
                    // For "i3-7100u", the earlier i3-7100 entry gives 2017 and this entry then
                    // sets 2016. "i3-7100h" stays at 2017.
                    if (lsName.Contains("i3-7100U".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i3-7130U".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i3-7167U".ToLower())) { pbResult = "2017"; }


                    //Coffee Lake

                    if (lsName.Contains("i3-8130U".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i3-8100B".ToLower())) { pbResult = "2018"; }
                    // "i3-8100h" passes the earlier i3-8100 entry, which gives 2017, before this
                    // one sets 2018. The B entry above works the same way.
                    if (lsName.Contains("i3-8100H".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i3-9100HL".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-8109U".ToLower())) { pbResult = "2091"; }
                    if (lsName.Contains("i3-8145U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i3-8145UE".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-8121U".ToLower())) { pbResult = "2018"; }


                    // i3-10110U and i3-10110Y differ only in the last letter, so each name matches
                    // exactly one of them.
                    if (lsName.Contains("i3-10110U".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-10110Y".ToLower())) { pbResult = "2019"; }
                    // i3-1000G1 and i3-1005G1 give 2019. Neither is a prefix of the other or of
                    // i3-10110.
                    if (lsName.Contains("i3-1000G1".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i3-1005G1".ToLower())) { pbResult = "2019"; }



                    // i5-430M is not a prefix of "i5-430um", which is set by its own entry. All of
                    // these entries give 2010 except i5-480M.
                    if (lsName.Contains("i5-430M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-430UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-450M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-460M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-470UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-480M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-520M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-540UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i5-560M".ToLower())) { pbResult = "2010"; }

                    // Every lettered i5-2xxx entry here gives 2011, so their order among
                    // themselves has no effect. None of them contains a desktop i5-2xxx fragment
                    // from above.
                    if (lsName.Contains("i5-2410M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2415M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2430M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2435M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2450M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2467M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2510E".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2520M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i5-2557M".ToLower())) { pbResult = "2011"; }

                    if (lsName.Contains("i5-3210M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3230M".ToLower())) { pbResult = "2013"; }
               
                    // The year varies within this lettered group: i5-3317U and i5-3427U give 2012,
                    // while i5-3337U and i5-3437U give 2013.
                    if (lsName.Contains("i5-3317U".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3320M".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i5-3337U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-3360M".ToLower())) { pbResult = "2012"; }
            
                    if (lsName.Contains("i5-3380M".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-3427U".ToLower())) { pbResult = "2012"; }
                
                    if (lsName.Contains("i5-3437U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-3439Y".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-3610ME".ToLower())) { pbResult = "2012"; }
              
               
                //Haswell
                    if (lsName.Contains("i5-4200H".ToLower())) { pbResult = "2013"; }
                    // i5-4200H gives 2013 and i5-4210H gives 2014. "i5-4402ec" does not contain
                    // "i5-4400e", so those two entries are independent.
                    if (lsName.Contains("i5-4210H".ToLower())) { pbResult = "2014";}
                
                    if (lsName.Contains("i5-4400E".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4402EC".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4410E".ToLower())) { pbResult = "2014"; }
                    // None of these M models contains a desktop i5-4xxx fragment from above, so
                    // only these entries decide their year.
                    if (lsName.Contains("i5-4200M".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4210M".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4300M".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4310M".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4330M".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4340M".ToLower())) { pbResult = "2014"; }

                    

                    // i5-4200U shares digits with i5-4200H, i5-4200M and i5-4200Y. Each fragment
                    // includes its letter, so only one of them matches a given name.
                    if (lsName.Contains("i5-4200U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4210U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4250U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4260U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4278U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4288U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4300U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4308U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4310U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4350U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4360U".ToLower())) { pbResult = "2014"; }

                    if (lsName.Contains("i5-4200Y".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4202Y".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i5-4220Y".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i5-4300Y".ToLower())) { pbResult = "2013"; }

                //Broadwell

                    if (lsName.Contains("i5-5200".ToLower())) { pbResult = "2015"; }
                    // The i5-5200 entry above already matches "i5-5200u", so its later U entry
                    // repeats 2015. i5-5250, i5-5257, i5-5287 and i5-5300 stop at the digits and
                    // cover any suffix.
                    if (lsName.Contains("i5-5250".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-5257".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-5287".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-5300".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-5350H".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-5200U".ToLower())) { pbResult = "2015"; }
                //Skylake, Kaby Lake

                    if (lsName.Contains("i5-6300".ToLower())) { pbResult = "2015"; }
                    // The i5-6300 entry just before this one also matches "i5-6300u" and
                    // "i5-6300hq". i5-6350 gives 2016 and i5-6440 gives 2015.
                    if (lsName.Contains("i5-6350".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i5-6440".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6198DU".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i5-6200U".ToLower())) { pbResult = "2015"; }
                    // i5-7200U gives 2016. i5-7267 and i5-7287 stop at the digits and give 2017
                    // for any suffix.
                    if (lsName.Contains("i5-7200U".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i5-7260U".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-7267".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-7287".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-7300HQ".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-7300U".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-7360U".ToLower())) { pbResult = "2017"; }
                    // The Y entries use the "7Y" model form, which matches names like "i5-7y54"
                    // after lowercasing.
                    if (lsName.Contains("i5-7Y54".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i5-7Y57".ToLower())) { pbResult = "2017"; }

                //Coffee Lake


                    if (lsName.Contains("i5-8250U".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-8350".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i5-8305G".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8200Y".ToLower())) { pbResult = "2018"; }
                    // i5-8210 has no suffix and covers "i5-8210y". The i5-8350 entry above
                    // likewise covers "i5-8350u".
                    if (lsName.Contains("i5-8210".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8310Y".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-10210Y".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-10310Y".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-8300H".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-9300H".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-8257U".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-8259U".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8279U".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-8400B".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8265U".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i5-8365U".ToLower())) { pbResult = "2019"; }
                    // i5-8365UE follows i5-8365U, and both give 2019.
                    if (lsName.Contains("i5-8365UE".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-10210U".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-1030G4".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-1030NG7".ToLower())) { pbResult = "2020"; }
                    // i5-1035G stops before the last digit, so it covers every i5-1035G variant
                    // with 2019. i5-1030G4 and i5-1030NG7 differ after "1030", so neither is a
                    // prefix of the other.
                    if (lsName.Contains("i5-1035G".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i5-10300H".ToLower())) { pbResult = "2020"; }
                    if (lsName.Contains("i5-1135G7".ToLower())) { pbResult = "2020"; }
                    if (lsName.Contains("i5-1130G7".ToLower())) { pbResult = "2020"; }


                    // "i7-920xm" was set to 2008 by the desktop i7-920 entry and is set to 2009
                    // here.
                    if (lsName.Contains("i7-720QM".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-740QM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-820QM".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-840QM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-920XM".ToLower())) { pbResult = "2009"; }
                    if (lsName.Contains("i7-940XM".ToLower())) { pbResult = "2010"; }

                    // These lettered i7-6xx entries all give 2010.
                    if (lsName.Contains("i7-610E".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-620LE".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-620LM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-620UE".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-620UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-640LM".ToLower())) { pbResult = "2010"; }
                    // This test and the "640" test below need only both fragments anywhere in the
                    // name. They overwrite every earlier result for any i7 name containing "620"
                    // or "640", and later specific entries then restore their own years.
                    // "i7-2620m" becomes 2010 here and 2011 further down, and "i7-3840qm" becomes
                    // 2010 here and 2012 further down.
                    if (lsName.Contains("i7") && lsName.Contains("620")) { pbResult = "2010"; }
              
                    if (lsName.Contains("i7") && lsName.Contains("640")) { pbResult = "2010"; }
                    if (lsName.Contains("i7-640M".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-640UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-660LM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-660UE".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-660UM".ToLower())) { pbResult = "2010"; }
                    if (lsName.Contains("i7-680UM".ToLower())) { pbResult = "2010"; }
                   
                
                   //Sandy bridge M Q Mobile
                    if (lsName.Contains("i7-2610UE".ToLower())) { pbResult = "2011"; }
                    // All of these entries give 2011. They come after the broad "620" and "640"
                    // tests, which lets "i7-2620m" and "i7-2640m" end at 2011.
                    if (lsName.Contains("i7-2620M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2629M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2630QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2635QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2637M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2640M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2649M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2655LE".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2657M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2670QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2675QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2677M".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2710QE".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2760QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2820QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2860QM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2920XM".ToLower())) { pbResult = "2011"; }
                    if (lsName.Contains("i7-2960XM".ToLower())) { pbResult = "2011"; }

                    //Ivy bridge
                    if (lsName.Contains("i7-3517U".ToLower())) { pbResult = "2012"; } //no date
                    // This run continues past the U, QM, XM and Y entries into i7-47xx, i7-48xx
                    // and i7-49xx E and H entries, each with its own year.
                    if (lsName.Contains("i7-3520U".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3537U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-3555LE".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3610QE".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3630QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3632QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3635QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3667U".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3687U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-3689Y".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-3720QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3740QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3820QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3840QM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3920XM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-3940XM".ToLower())) { pbResult = "2012"; }
                    if (lsName.Contains("i7-4700EC".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4700EQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4701EQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4702EC".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4702HQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4710HQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4720HQ".ToLower())) { pbResult = "2005"; }

                    // The HQ entries follow the desktop i7-4770 entry, so "i7-4770hq" moves from
                    // 2013 to 2014 here.
                    if (lsName.Contains("i7-4750HQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4760HQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4770HQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4850EQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4850HQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4860EQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4860HQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4870HQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4950HQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4960HQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4980HQ".ToLower())) { pbResult = "2014"; }

                    //Haswell
                    if (lsName.Contains("i7-4600M".ToLower())) { pbResult = "2013"; }
                    // The M, MQ and MX entries include their letters. "i7-4700mq" is not matched
                    // by i7-4700EC or i7-4700EQ, and they are not matched by it.
                    if (lsName.Contains("i7-4610M".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4700MQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4710MQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4800MQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4810MQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4900MQ".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4910MQ".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4930MX".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4940MX".ToLower())) { pbResult = "2014"; }






                    // i7-4600U and i7-4600M differ by their letter, so each name takes only one of
                    // them.
                    if (lsName.Contains("i7-4500U".ToLower())) { pbResult = "2013"; } //no date
                    if (lsName.Contains("i7-4510U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4550U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4558U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4578U".ToLower())) { pbResult = "2014"; }
                    if (lsName.Contains("i7-4600U".ToLower())) { pbResult = "2013"; }
                    if (lsName.Contains("i7-4650U".ToLower())) { pbResult = "2013"; }

                    if (lsName.Contains("i7-4610Y".ToLower())) { pbResult = "2013"; } //no date


        
                    //Broadwell
                    if (lsName.Contains("i7-5700EQ".ToLower())) { pbResult = "2015"; }

                    // i7-5500, i7-5550, i7-5557, i7-5600 and i7-5650 have no suffix and match any
                    // letter after the digits, all with 2015.
                    if (lsName.Contains("i7-5500".ToLower())) { pbResult = "2015"; } //no date
                    if (lsName.Contains("i7-5550".ToLower())) { pbResult = "2015"; } //no date
                    if (lsName.Contains("i7-5557".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-5600".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-5650".ToLower())) { pbResult = "2015"; }

                    //Skylake
                    if (lsName.Contains("i7-6700".ToLower())) { pbResult = "2015"; }
                    // The i7-6700 entry just before this one repeats the earlier 2015. i7-6770
                    // gives 2016 for any suffix, such as "i7-6770hq".
                    if (lsName.Contains("i7-6770".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i7-6820".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6822".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6870".ToLower())) { pbResult = "2016"; }
                    if (lsName.Contains("i7-6920".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6970".ToLower())) { pbResult = "2016"; }

                    // i7-6498 and i7-6500U give 2015, the same year the earlier i7-6498 and
                    // i7-6500 entries give, so those names end at 2015 either way. i7-6660U gives
                    // 2016.
                    if (lsName.Contains("i7-6498".ToLower())) { pbResult = "2015"; } //no date
                    if (lsName.Contains("i7-6500U".ToLower())) { pbResult = "2015"; }
                    if (lsName.Contains("i7-6660U".ToLower())) { pbResult = "2016"; }

                    //Kaby lake
                    if (lsName.Contains("i7-7700HQ".ToLower())) { pbResult = "2017"; }
                    // The desktop i7-7700 entry has already given "i7-7700hq" 2017. i7-7500U gives
                    // 2016 and i7-7500T gives 2017.
                    if (lsName.Contains("i7-7500U".ToLower())) { pbResult = "2016"; }

                    if (lsName.Contains("i7-7500T".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-7560U".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-7Y75".ToLower())) { pbResult = "2016"; }



                   // Coffee lake

                    if (lsName.Contains("i7-8550U".ToLower())) { pbResult = "2017"; }
                    // i7-8550U and i7-8650U give 2017. The G and Y entries give 2018, except
                    // i7-8510Y and i7-10510Y, which give 2019.
                    if (lsName.Contains("i7-8650U".ToLower())) { pbResult = "2017"; }
                    if (lsName.Contains("i7-8705G".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8706G".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8706G".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8709G".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8809G".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8500Y".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8510Y".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-10510Y".ToLower())) { pbResult = "2019"; }

                    //coffee lake
                    if (lsName.Contains("i7-8557U".ToLower())) { pbResult = "2019"; }
                    // i7-8557U and i7-8569U give 2019, and i7-8559U gives 2018.
                    if (lsName.Contains("i7-8559U".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8569U".ToLower())) { pbResult = "2019"; }


                    //Coffee lake
                    if (lsName.Contains("i7-8750H".ToLower())) { pbResult = "2018"; }
                    // i7-8850, i7-9750 and i7-9850 stop at the digits and cover any suffix, such
                    // as "i7-9750h".
                    if (lsName.Contains("i7-8850".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-9750".ToLower())) { pbResult = "2019"; }


                //Coffee lake
                    if (lsName.Contains("i7-9850".ToLower())) { pbResult = "2019"; }
                    // "i7-8700b" got 2017 from the desktop i7-8700 entry, and this entry sets
                    // 2018.
                    if (lsName.Contains("i7-8700B".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8565U".ToLower())) { pbResult = "2018"; }
                    if (lsName.Contains("i7-8665U".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-8665UE".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-10510U".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-1060G7".ToLower())) { pbResult = "2019"; }
                    if (lsName.Contains("i7-1065G7".ToLower())) { pbResult = "2019"; }
                    // i7-10750H gives 2020 and is the last model test in the table.
                    if (lsName.Contains("i7-10750H".ToLower())) { pbResult = "2020"; }
         
                }


                // This test applies to core names that matched none of the four words. "intel(r)
                // core(tm)2 cpu t7400" contains "core" but not "duo", so lbFound is false, no
                // model fragment matches, and this test sets 2016. A "core(tm)2 duo cpu t7400"
                // name sets lbFound and keeps 2007.
                if (lbFound == false && lsName.Contains("t7400"))
                {
                    pbResult = "2016";
                }
             
            }

            // This test runs for every name but acts only while the result is still "unknown",
            // meaning the name was non-empty and no earlier test matched. "genuine intel(r) cpu
            // t2500 @ 2.00ghz" gives 2006. An empty name stays "", so the test never applies to
            // it.
            if (pbResult == "unknown" && lsName.Contains("t2500"))
            {
                pbResult = "2006";
            }

            // The result is a four-digit year string from the tables, "unknown" for an unmatched
            // non-empty name, or "" for an empty name. It is never converted to a number here.
            return pbResult;
        }

    }
}
