/*
 * Builds the configuration text for a 3D scene viewer from a scene name and camera settings, and
 * returns it as one JSON-shaped string. The single method writes a fixed header of render flags,
 * then a camera object, then optional effects, a floor, and finally a GLTFObjects array whose
 * contents depend on which scene name matches. Everything flows through one StringBuilder in a
 * fixed order. Most fragments carry their own leading or trailing commas, so the separators
 * between sections come out right only when blocks stay in the order written. Scene names are
 * compared exactly and case-sensitively, and a name that matches no branch still yields the
 * header, camera, floormirror and closing brace.
 */
using System;
using System.Linq;
using System.Text;

namespace elements
{
    public partial class clsString
    {
        /// <summary>
        /// Returns the scene text for lsScene. Camera, target, zoom, fov and parallax strings are
        /// spliced in verbatim, without quoting or validation, so the caller must pass numeric
        /// text; for example lsCameraX "1.5" puts 1.5 first in the position array. liStatus only
        /// changes snow density, lbEnableControls only the disablecontrols key, and lbShowGui the
        /// gui and fps keys. A null lsApplicationPath, lsFov or lsParallax throws
        /// NullReferenceException at its EndsWith or Length check, while a null lsScene just
        /// matches no branch.
        /// </summary>
        public string GetFullScene(string lsScene, string lsCameraX, string lsCameraY, string lsCameraZ, string lsFov, string lsTargetX, string lsTargetY, string lsTargetZ, string lsZoomMin, string lsZoomMax, string lsParallax, bool lbEnableControls, bool lbShowGui, int liStatus, string lsApplicationPath)
        {
            // Empty by default, so the camera object starts directly with its position key.
            String lsDisableControls = "";
            if (!lbEnableControls)
            {
                // The fragment ends with its own comma and space because it is placed in front of
                // the position key inside the camera object.
                lsDisableControls = "\"disablecontrols\":true, ";
            }

            // A non-empty path gets exactly one trailing slash: "app" becomes "app/", while "app/"
            // and "" are left as they are.
            if (lsApplicationPath != "" && !lsApplicationPath.EndsWith("/"))
            {
                lsApplicationPath += "/";
            }

            // All output goes into this one builder in the order of the code below, with no later
            // reordering, so a block's place in the method is its place in the result.
            StringBuilder lcBuilder = new StringBuilder();

            // Opens the root object, which is closed by the brace written just before the return.
            lcBuilder.AppendLine("        {");
            // bool.ToString gives "True" or "False", so ToLower is needed to produce the JSON
            // literals true and false. Both the gui and fps keys take their value from lbShowGui.
            lcBuilder.AppendLine("        \"gui\":" + lbShowGui.ToString().ToLower() + ",");
            lcBuilder.AppendLine("        \"fps\":" + lbShowGui.ToString().ToLower() + ",");
            // shadow and ssao are written as true for every call, and no parameter changes them.
            lcBuilder.AppendLine("        \"shadow\":true,");
            lcBuilder.AppendLine("        \"ssao\":true,");
            // Default field of view, used when lsFov is empty. Any non-empty lsFov, even a single
            // space, replaces it unchanged.
            String lsFieldOfView = "50";
            if (lsFov.Length > 0)
            {
                lsFieldOfView = lsFov;
            }
            // Writes the camera object without its closing brace, so that parallax can still be
            // added inside it. With controls enabled, an empty lsFov and inputs 0,1,5 for
            // position, 0,1,0 for target and 2,10 for zoom, this gives
            // "camera":{"position":[0,1,5], "target":[0,1,0], "zoom":[2,10], "fov": 50 followed by
            // a newline.
            lcBuilder.AppendLine("        \"camera\":{" + lsDisableControls + "\"position\":[" + lsCameraX + "," + lsCameraY + "," + lsCameraZ + "], \"target\":[" + lsTargetX + "," + lsTargetY + "," + lsTargetZ + "], \"zoom\":[" + lsZoomMin + "," + lsZoomMax + "], \"fov\": " + lsFieldOfView);
            // Parallax is optional. When present, it is written as one more camera key with a
            // leading comma, so it follows fov directly.
            if (lsParallax.Length > 0)
            {
                lcBuilder.AppendLine(", \"parallax\":" + lsParallax + " ");
            }
            // Append rather than AppendLine keeps the camera's closing brace and its trailing
            // comma on one line. That comma lets the next section start without a separator of its
            // own, whichever effect or floor line comes next.
            lcBuilder.Append("}, ");

            // Snow density depends on liStatus: 50 or more, and 0 or less, give 2000 particles,
            // while 1 through 49 give a single particle. For example, liStatus 30 yields
            // particlecount 1, and liStatus 0 or 75 yields 2000. Both christmas and snow take this
            // branch.
            if (lsScene == "christmas" || lsScene == "snow")
            {
                if (liStatus >= 50 || liStatus <= 0)
                {
                    // Like every effect line in this part, it ends with a comma because a floor or
                    // floormirror line is always written right after the effects.
                    lcBuilder.AppendLine("         \"snow\":{\"particlecount\":2000,\"floor\":true},");
                }
                else
                {
                    lcBuilder.AppendLine("         \"snow\":{\"particlecount\":1,\"floor\":true},");
                }
            }

            // Grass is written only for eating and easter. Both of these also get the plain floor
            // further down, along with christmas and snow.
            if (lsScene == "eating" || lsScene == "easter")
            {
                lcBuilder.AppendLine(" \"grass\":{\"particlecount\":30000}, ");
            }

            // The grid is written for eating2 only. That scene is not in the plain-floor list, so
            // it gets floormirror, and no object block matches it.
            if (lsScene == "eating2")
            {
                lcBuilder.AppendLine("        \"grid\":{\"size\": 320, \"divisions\": 320, \"position\":[0,0,0], \"axiscolor\":\"##006493\",\"gridcolor\":\"##006493\" },");
            }

            // sleepingparty shares this textured snow with party. Of the two, only party reaches
            // the party-object block further down, while sleepingparty gets its party props inside
            // the sleeping block. Unlike the christmas and snow branch, this particle count does
            // not depend on liStatus.
            if (lsScene == "party" || lsScene == "sleepingparty")
            {
                lcBuilder.AppendLine("         \"snow\":{\"particlecount\":2000, \"textures\":[\"snowTexture/raeppliX.png\",\"snowTexture/raeppliO.png\"], \"colors\":[[10,0,10],[0,1,0],[0,1,1]] }, ");
            }

            // summer alone gets water, and then floormirror, since it is not a plain-floor scene.
            if (lsScene == "summer")
            {
                lcBuilder.AppendLine("        \"water\":{ \"height\": 0.1 }, ");
            }

            // Exactly one of floor or floormirror is written on every call, and neither line ends
            // with a comma. The blocks that add a key after it, such as default, summer and
            // trophy, therefore open with a comma line of their own.
            if (lsScene == "easter" || lsScene == "eating" || lsScene == "christmas" || lsScene == "snow")
            {
                lcBuilder.AppendLine("        \"floor\":{\"size\": 320 }");
            }
            else
            {
                // The mirrored floor is the fallback for every scene name not listed above,
                // including unknown names and an empty one.
                lcBuilder.AppendLine("        \"floormirror\":{\"size\": 320, \"reflection\": 0.1 }");
            }

            // default shows only the robot at the origin, with a regular model, a highpolyUrl
            // model and an animations script. The same robot entry recurs in many scenes below,
            // where it differs only in position or startpos.
            if (lsScene == "default")
            {
                // Separates GLTFObjects from the floor line, which has no trailing comma.
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"position\": [0,0,0], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"} ");
                lcBuilder.AppendLine("        ]");
            }

            // Bedroom layout used by both sleeping and sleepingparty. The party props are nested
            // inside this block, so they land between the night stands and the phone in the same
            // array.
            if (lsScene == "sleeping" || lsScene == "sleepingparty")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");

                // The robot is raised to y 0.3 and given a startpos that sets rotations for named
                // leg, arm and elbow parts. The same startpos is written for summer and eating.
                // The trailing comma separates this entry from the bed entry, which starts with a
                // bare brace.
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"position\": [0,0.3,0], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\",  \"startpos\":{ \"LegRightAnim\":{\"rotation\":[-90,0,-3]},\"LegLeftAnim\":{\"rotation\":[-90,0,3]}, \"ArmLeftAnim\":{\"rotation\":[-25,-13,26]}, \"ElbowLeftAnim\":{\"rotation\":[-30,0,0]},\"ArmRightAnim\":{\"rotation\":[-60,0,-20] } }}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"bed\",");
                lcBuilder.AppendLine("        \"url\":\"bed/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.001,0.001,0.001],");
                lcBuilder.AppendLine("        \"position\":[-0.8,0,-4.8],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                // From here each entry starts with ",{", so the closing brace of the entry before
                // it needs no comma. An entry added to this list has to follow the same pattern.
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"desk_lamp\",");
                lcBuilder.AppendLine("        \"url\":\"desk_lamp/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.0089,0.0089,0.0089],");
                lcBuilder.AppendLine("        \"position\":[-1.3268,0.7456,-0.5590],");
                // onclick holds a script call as plain text. The christmas emergency_stop_button
                // carries the same switchLight() call.
                lcBuilder.AppendLine("        \"onclick\":\"switchLight()\",");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                // The two night stands use one model and differ only in name and in the sign of x,
                // -1.326 here and 1.326 in the next entry. The names are told apart by the 0 and 1
                // suffixes.
                lcBuilder.AppendLine("        \"name\":\"cara_night_stand_grey0\",");
                lcBuilder.AppendLine("        \"url\":\"cara_night_stand_grey/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                lcBuilder.AppendLine("        \"position\":[-1.326,0,-0.55],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"cara_night_stand_grey1\",");
                lcBuilder.AppendLine("        \"url\":\"cara_night_stand_grey/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                lcBuilder.AppendLine("        \"position\":[1.326,0,-0.55],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                // Only sleepingparty adds the hat, mask and balloons. The hat and mask repeat the
                // party scene's values exactly, while the balloons sit at a different position
                // under the name round_color_balloons0.
                if (lsScene == "sleepingparty")
                {

                    lcBuilder.AppendLine("        ,{");
                    lcBuilder.AppendLine("        \"name\":\"green_party_hat\",");
                    lcBuilder.AppendLine("        \"url\":\"green_party_hat/scene.gltf\",");
                    lcBuilder.AppendLine("        \"scale\": [0.38,0.38,0.38],");
                    lcBuilder.AppendLine("        \"position\":[1.32,17.75,-0.61],");
                    lcBuilder.AppendLine("        \"rotation\":[-0.6240564027595666,90,-7.582399624412892,\"YXZ\"],");
                    // parent names KopfAnim, which uses the same Anim suffix as the startpos keys.
                    // Parented entries use coordinates much larger than the free-standing ones,
                    // such as y 17.75 here.
                    lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                    lcBuilder.AppendLine("        }");

                    lcBuilder.AppendLine("        ,{");
                    lcBuilder.AppendLine("        \"name\":\"disguise_mask\",");
                    lcBuilder.AppendLine("        \"url\":\"disguise_mask/scene.gltf\",");
                    lcBuilder.AppendLine("        \"scale\": [0.85,0.85,0.85],");
                    lcBuilder.AppendLine("        \"rotation\":[-0.75,0,0,\"YXZ\"],");
                    lcBuilder.AppendLine("        \"position\":[0.47,-2.15,0],");
                    lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                    lcBuilder.AppendLine("        }");

                    lcBuilder.AppendLine("        ,{");
                    lcBuilder.AppendLine("        \"name\":\"round_color_balloons0\",");
                    lcBuilder.AppendLine("        \"url\":\"round_color_balloons/scene.gltf\",");
                    lcBuilder.AppendLine("        \"scale\": [0.02133,0.02133,0.02133],");
                    lcBuilder.AppendLine("        \"position\":[1.4606701016447945,-0.10920803409670941,-0.6153463416186371],");
                    lcBuilder.AppendLine("        \"rotation\":[0,35,0,\"YXZ\"]");
                    lcBuilder.AppendLine("        }");

                }

                // The phone is written for both sleeping scenes, after any party props, and the
                // array is closed right after it.
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"iphone_x\",");
                lcBuilder.AppendLine("        \"url\":\"iphone_x/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.003,0.003,0.003],");
                lcBuilder.AppendLine("        \"position\":[1.2,0.648,-0.5],");
                lcBuilder.AppendLine("        \"rotation\":[-29.094627895566774,-35.256748313563264,-47.03123982486573,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // summer uses the seated-robot startpos like sleeping, but places the robot at y -0.4
            // instead of 0.3.
            if (lsScene == "summer")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");

                // The trailing comma after the robot separates it from the island entry, which
                // opens with a bare brace.
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"position\":[0,-0.4,0], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\",  \"startpos\":{ \"LegRightAnim\":{\"rotation\":[-90,0,-3]},\"LegLeftAnim\":{\"rotation\":[-90,0,3]}, \"ArmLeftAnim\":{\"rotation\":[-25,-13,26]}, \"ElbowLeftAnim\":{\"rotation\":[-30,0,0]},\"ArmRightAnim\":{\"rotation\":[-60,0,-20] } }}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"pirate_collection_island\",");
                lcBuilder.AppendLine("        \"url\":\"pirate_collection_island/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.28536573878052684,0.28536573878052684,0.28536573878052684],");
                lcBuilder.AppendLine("        \"position\":[6.7918443624401945,0.05,-2.1449196910150414],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                // The umbrella's leading comma separates it from the island, and the array closes
                // after it.
                lcBuilder.AppendLine("        , {");
                lcBuilder.AppendLine("        \"name\":\"beach_umbrella\",");
                lcBuilder.AppendLine("        \"url\":\"beach_umbrella/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.008988180033588459,0.008988180033588459,0.008988180033588459],");
                lcBuilder.AppendLine("        \"position\":[-0.9947025778057678,-0.3,-0.28536573878052685],");
                lcBuilder.AppendLine("        \"rotation\":[-10.114649598770484,51.77274020586014,5.163542708147462,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ]");
            }

            // fastwrapper builds one shared array across several blocks. This block opens it with
            // the robot, whose trailing comma separates it from menuObj2. The driver, special,
            // package and script blocks then each add one entry without opening or closing the
            // array, and the block after them closes it. Moving any of these blocks, or changing
            // their conditions, would leave the brackets unbalanced.
            if (lsScene == "fastwrapper")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
            }

            // For driver this block writes a complete array holding menuObj2. For fastwrapper it
            // writes only the entry, marked visible false.
            if (lsScene == "driver" || lsScene == "fastwrapper")
            {
                // The opening line is skipped for fastwrapper because its array is already open,
                // and the closing line below is skipped for the same reason.
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        \"GLTFObjects\": [");}
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"menuObj2\",");
                lcBuilder.AppendLine("        \"url\":\"motherboard/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.004,0.004,0.004],");
                lcBuilder.AppendLine("        \"position\":[-1,0,0.5],");
                // visible false is inserted before rotation, so rotation stays the last key and
                // needs no trailing comma.
                if (lsScene == "fastwrapper") { lcBuilder.AppendLine("        \"visible\":false,"); }
                lcBuilder.AppendLine("        \"rotation\":[90,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        ]"); }
            }

            // The comma line comes first in both cases. For special it separates GLTFObjects from
            // the floor line, and for fastwrapper it separates menuObj3 from menuObj2.
            if (lsScene == "special" || lsScene == "fastwrapper")
            {
                lcBuilder.AppendLine("        ,");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        \"GLTFObjects\": [");}
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"menuObj3\",");
                lcBuilder.AppendLine("        \"url\":\"orb/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.08,0.08,0.08],");
                lcBuilder.AppendLine("        \"position\":[-0.5,1,0.5],");
                // Only the fastwrapper copies of the menu objects are hidden. The standalone
                // scenes leave visibility unset.
                if (lsScene == "fastwrapper") { lcBuilder.AppendLine("        \"visible\":false,"); }
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        ]"); }
            }

            // Same pattern, with gift_box as menuObj0. Under fastwrapper the array order is
            // menuObj2, menuObj3, menuObj0, menuObj1, which follows block order rather than the
            // numbers in the names.
            if (lsScene == "package" || lsScene == "fastwrapper")
            {
                lcBuilder.AppendLine("        ,");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        \"GLTFObjects\": [");}
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"menuObj0\",");
                lcBuilder.AppendLine("        \"url\":\"gift_box/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.25,0.25,0.25],");
                lcBuilder.AppendLine("        \"position\":[-0.5,0.25,0.5],");
                if (lsScene == "fastwrapper") { lcBuilder.AppendLine("        \"visible\":false,"); }
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        ]"); }
            }

            // Last of the four menu entries. For fastwrapper only the closing bracket follows it.
            if (lsScene == "script" || lsScene == "fastwrapper")
            {
                lcBuilder.AppendLine("        ,");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        \"GLTFObjects\": [");}
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"menuObj1\",");
                lcBuilder.AppendLine("        \"url\":\"spiral_notebook/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.4,0.4,0.4],");
                lcBuilder.AppendLine("        \"position\":[-0.5,0.4,0.5],");
                if (lsScene == "fastwrapper") { lcBuilder.AppendLine("        \"visible\":false,"); }
                lcBuilder.AppendLine("        \"rotation\":[90,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                if (lsScene != "fastwrapper") { lcBuilder.AppendLine("        ]"); }
            }

            // Closes the array opened in the first fastwrapper block, so it has to stay after all
            // four menu blocks.
            if (lsScene == "fastwrapper")
            {
                lcBuilder.AppendLine("        ]");
            }

            // The headphones are parented to KopfAnim and use an uneven scale: 76.248 on x and z,
            // but 61.692 on y.
            if (lsScene == "headphones")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"headphones\",");
                lcBuilder.AppendLine("        \"url\":\"headphones/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [76.248,61.692,76.248],");
                lcBuilder.AppendLine("        \"position\":[0,-93,7],");
                lcBuilder.AppendLine("        \"rotation\":[-0.01,90,-0.129,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // trophy and the scene blocks after it share one shape: a comma line, an array with
            // the robot first, then the props, then the closing bracket.
            if (lsScene == "trophy")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"trophy_cup\",");
                lcBuilder.AppendLine("        \"url\":\"trophy_cup/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.165,0.165,0.165],");
                lcBuilder.AppendLine("        \"position\":[0.164,0,0.472],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // Only party, not sleepingparty, reaches this block. The hat and mask here have the
            // same values as the sleepingparty copies, but the balloons are placed elsewhere.
            if (lsScene == "party")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"green_party_hat\",");
                lcBuilder.AppendLine("        \"url\":\"green_party_hat/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.38,0.38,0.38],");
                lcBuilder.AppendLine("        \"position\":[1.32,17.75,-0.61],");
                lcBuilder.AppendLine("        \"rotation\":[-0.6240564027595666,90,-7.582399624412892,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"disguise_mask\",");
                lcBuilder.AppendLine("        \"url\":\"disguise_mask/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.85,0.85,0.85],");
                lcBuilder.AppendLine("        \"rotation\":[-0.75,0,0,\"YXZ\"],");
                lcBuilder.AppendLine("        \"position\":[0.47,-2.15,0],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"round_color_balloons\",");
                lcBuilder.AppendLine("        \"url\":\"round_color_balloons/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.02133,0.02133,0.02133],");
                lcBuilder.AppendLine("        \"position\":[0.3806,0.3458,0.380],");
                lcBuilder.AppendLine("        \"rotation\":[0,35,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                // The trumpet reuses the balloons' scale of 0.02133 and is turned on all three
                // axes.
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"plastic_trumpet\",");
                lcBuilder.AppendLine("        \"url\":\"plastic_trumpet/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.02133,0.02133,0.02133],");
                lcBuilder.AppendLine("        \"position\":[0.1202,-0.0418,0.2853],");
                lcBuilder.AppendLine("        \"rotation\":[-51.7727,-148,14.8528,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"balloon\",");
                lcBuilder.AppendLine("        \"url\":\"balloon/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.145,0.145,0.145],");
                lcBuilder.AppendLine("        \"position\":[-0.507,0.345,-0.145],");
                lcBuilder.AppendLine("        \"rotation\":[0,-62,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ]");
            }

            // The beard and cowboy hat attach to KopfAnim and the badge attaches to TorsoAnim. The
            // badge rotation repeats one value on all three axes.
            if (lsScene == "chucknorris")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"beard\",");
                lcBuilder.AppendLine("        \"url\":\"beard/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.5,0.5,0.5],");
                lcBuilder.AppendLine("        \"position\":[0,-8,-0.5],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        , {");
                lcBuilder.AppendLine("        \"name\":\"cowboy_hat\",");
                lcBuilder.AppendLine("        \"url\":\"cowboy_hat/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.05,0.05,0.05],");
                lcBuilder.AppendLine("        \"position\":[-3.8,21,-8],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"badge\",");
                lcBuilder.AppendLine("        \"url\":\"badge/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.08186729047128011,0.08186729047128011,0.08186729047128011],");
                lcBuilder.AppendLine("        \"position\":[5.9,6.7918443624401945,9.060077186420594],");
                lcBuilder.AppendLine("        \"rotation\":[471.5630912029124,471.5630912029124,471.5630912029124,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"TorsoAnim\"");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // whiteboard adds one prop, turned -90 on the second rotation axis.
            if (lsScene == "whiteboard")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"whiteboard\",");
                lcBuilder.AppendLine("        \"url\":\"whiteboard/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.12,0.12,0.12],");
                lcBuilder.AppendLine("        \"position\":[0.6,-0.065,-1],");
                lcBuilder.AppendLine("        \"rotation\":[0,-90,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // documentation adds an open book in front of the robot, slightly turned.
            if (lsScene == "documentation")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"open_book\",");
                lcBuilder.AppendLine("        \"url\":\"open_book/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.07,0.07,0.07],");
                lcBuilder.AppendLine("        \"position\":[0,0.3,0.5],");
                lcBuilder.AppendLine("        \"rotation\":[-0.7,3,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // easter adds a basket with two eggs, rabbit ears on KopfAnim, a tree and a stone. The
            // tree and stone reappear in eating at other x positions.
            if (lsScene == "easter")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"woven_basket\",");
                lcBuilder.AppendLine("        \"url\":\"woven_basket/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.11,0.11,0.11],");
                lcBuilder.AppendLine("        \"position\":[0,0,0.9],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"rabbit_ear\",");
                lcBuilder.AppendLine("        \"url\":\"rabbit_ear/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.74,0.74,0.74],");
                lcBuilder.AppendLine("        \"position\":[0,7.5,0],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"easter_egg_sia\",");
                lcBuilder.AppendLine("        \"url\":\"easter_egg_sia/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.0036,0.0036,0.0036],");
                lcBuilder.AppendLine("        \"position\":[0.06,0.1,0.9],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"easter_egg_nixi\",");
                lcBuilder.AppendLine("        \"url\":\"easter_egg_nixi/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.0036,0.0036,0.0036],");
                lcBuilder.AppendLine("        \"position\":[-0.1,0.1,0.9],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"tree\",");
                lcBuilder.AppendLine("        \"url\":\"tree/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.025,0.025,0.025],");
                lcBuilder.AppendLine("        \"position\":[-1.5,0,1.77],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"stone\",");
                lcBuilder.AppendLine("        \"url\":\"stone/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.4,0.4,0.4],");
                lcBuilder.AppendLine("        \"position\":[-1.3,-0.007417239707129121,-0.19433137959269678],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // eating seats the robot with the same startpos as sleeping, but without a position
            // offset. The scene also received grass and the plain floor earlier.
            if (lsScene == "eating")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\",  \"startpos\":{ \"LegRightAnim\":{\"rotation\":[-90,0,-3]},\"LegLeftAnim\":{\"rotation\":[-90,0,3]}, \"ArmLeftAnim\":{\"rotation\":[-25,-13,26]}, \"ElbowLeftAnim\":{\"rotation\":[-30,0,0]},\"ArmRightAnim\":{\"rotation\":[-60,0,-20] } }}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"bench\",");
                lcBuilder.AppendLine("        \"url\":\"bench/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [1,1,1],");
                lcBuilder.AppendLine("        \"position\":[0,0.38,0.9],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"pokehat\",");
                lcBuilder.AppendLine("        \"url\":\"pokehat/scene.gltf\",");
                // pokehat is scaled differently on each axis and rotated about 180 degrees on two
                // of them, relative to KopfAnim.
                lcBuilder.AppendLine("        \"scale\": [0.014,0.01,0.012],");
                lcBuilder.AppendLine("        \"position\":[0.182,7.666,-0.372],");
                lcBuilder.AppendLine("        \"rotation\":[159.654,-2.098,178.321,\"YXZ\"],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\"");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"pizza\",");
                lcBuilder.AppendLine("        \"url\":\"pizza/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.01,0.01,0.01],");
                lcBuilder.AppendLine("        \"position\":[0,0.8,0.78],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"soda_can\",");
                lcBuilder.AppendLine("        \"url\":\"soda_can/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.045,0.045,0.045],");
                lcBuilder.AppendLine("        \"position\":[-0.4,0.86,1.1],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                // The three cough drops share one model and scale and differ only in position and
                // rotation. Their names carry 0, 1 and 2 suffixes.
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"cough_drop0\",");
                lcBuilder.AppendLine("        \"url\":\"cough_drop/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [3,3,3],");
                lcBuilder.AppendLine("        \"position\":[0.383,0.786,1.105],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"cough_drop1\",");
                lcBuilder.AppendLine("        \"url\":\"cough_drop/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [3,3,3],");
                lcBuilder.AppendLine("        \"position\":[0.473,0.786,1.205],");
                lcBuilder.AppendLine("        \"rotation\":[70,90,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"cough_drop2\",");
                lcBuilder.AppendLine("        \"url\":\"cough_drop/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [3,3,3],");
                lcBuilder.AppendLine("        \"position\":[0.473,0.786,1.005],");
                lcBuilder.AppendLine("        \"rotation\":[130,90,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"tree\",");
                lcBuilder.AppendLine("        \"url\":\"tree/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.025,0.025,0.025],");
                lcBuilder.AppendLine("        \"position\":[-0.016,0,1.77],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"stone\",");
                lcBuilder.AppendLine("        \"url\":\"stone/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.4,0.4,0.4],");
                lcBuilder.AppendLine("        \"position\":[-2.8612460654630913,-0.007417239707129121,-0.19433137959269678],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ]");
            }

            // christmas adds a decorated tree, four gift boxes built from three models, a
            // clickable stop button, a hat on KopfAnim and a snowman. Earlier it also received
            // snow driven by liStatus and the plain floor.
            if (lsScene == "christmas")
            {
                lcBuilder.AppendLine("        ,");
                lcBuilder.AppendLine("        \"GLTFObjects\": [");
                lcBuilder.AppendLine("  {\"name\":\"robot\", \"url\":\"robotGLTF/Robot_50k.zip\", \"highpolyUrl\":\"robotGLTF/Robot_250k.zip\", \"scale\": [0.03,0.03,0.03], \"animationsUrl\":\"robotGLTF/RobotAnimations.js\"}, ");
                lcBuilder.AppendLine("        {");
                lcBuilder.AppendLine("        \"name\":\"christmas_tree_decorated\",");
                lcBuilder.AppendLine("        \"url\":\"christmas_tree_decorated/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.25,0.25,0.25],");
                lcBuilder.AppendLine("        \"position\":[1,-0.12,-1],");
                lcBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"giftbox00\",");
                lcBuilder.AppendLine("        \"url\":\"gift_box/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.25,0.25,0.25],");
                lcBuilder.AppendLine("        \"position\":[1,0.25,0.3],");
                lcBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"giftbox01\",");
                lcBuilder.AppendLine("        \"url\":\"gift_box_2/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.25,0.25,0.25],");
                lcBuilder.AppendLine("        \"position\":[1.6,0.25,0.4],");
                lcBuilder.AppendLine("        \"rotation\":[0,-20,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"giftbox02\",");
                lcBuilder.AppendLine("        \"url\":\"gift_box_3/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.25,0.25,0.25],");
                lcBuilder.AppendLine("        \"position\":[2.6,0.25,-1.6],");
                lcBuilder.AppendLine("        \"rotation\":[0,-40,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"giftbox10\",");
                lcBuilder.AppendLine("        \"url\":\"gift_box/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.25,0.25,0.25],");
                lcBuilder.AppendLine("        \"position\":[-1,0.25,0.3],");
                lcBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");
                // This button carries the same onclick call as the desk lamp in the sleeping
                // scenes.
                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"emergency_stop_button\",");
                lcBuilder.AppendLine("        \"url\":\"emergency_stop_button/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.0005,0.0005,0.0005],");
                lcBuilder.AppendLine("        \"position\":[-0.7457,0.0557,0.8208],");
                lcBuilder.AppendLine("        \"onclick\":\"switchLight()\",");
                lcBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"santas_hat\",");
                lcBuilder.AppendLine("        \"url\":\"santas_hat/scene.gltf\",");
                // The hat uses an uneven scale, smaller on x than on y and z.
                lcBuilder.AppendLine("        \"scale\": [4.2016,6.1698,6.16982],");
                lcBuilder.AppendLine("        \"parent\":\"KopfAnim\",");
                lcBuilder.AppendLine("        \"position\":[0.58,9.06,-0.8208],");
                lcBuilder.AppendLine("        \"rotation\":[-26.43,-14,-5.2,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ,{");
                lcBuilder.AppendLine("        \"name\":\"snowman\",");
                lcBuilder.AppendLine("        \"url\":\"snowman/scene.gltf\",");
                lcBuilder.AppendLine("        \"scale\": [0.3,0.3,0.3],");
                lcBuilder.AppendLine("        \"position\":[-1.095,0,-0.6153],");
                lcBuilder.AppendLine("        \"rotation\":[0,125,0,\"YXZ\"]");
                lcBuilder.AppendLine("        }");

                lcBuilder.AppendLine("        ]");
            }
            // eatin2g appends a top-level objects array holding a single box. Its leading comma
            // separates it from the floor line, and the scene gets floormirror because it is not
            // in the plain-floor list.
            if (lsScene == "eatin2g")
            {
                lcBuilder.AppendLine(",");
                lcBuilder.AppendLine("\"objects\": [{\"type\":\"box\",\"size\": [600,0.5,600],\"position\":[-150,-0.4,-150],\"color\":\"#1A4C17\"}] ");
            }

            // Closes the root object opened by the builder's first line.
            lcBuilder.AppendLine("       }");

            // The result keeps the indentation spaces and the line breaks added by AppendLine,
            // which come from Environment.NewLine, so it is formatted text rather than compact
            // JSON.
            return lcBuilder.ToString();
        }


    }
}
