using FishNet.Object;
using MineRex.Activities;
using MineRex.Activities.Rayon;
using MineRex.Vehicles;
using TMPro;
using UnityEngine;

namespace MineRex.Host
{
    public static partial class Scenes
    {
        /// <summary>The middle of the yard, south-east in the hub: east of the river, south of the venues.</summary>
        public static readonly Vector3 RayonYard = new(120f, 0f, -100f);

        /// <summary>
        /// The yard on its own ground: the Tolob crowd with its camp, the places it keeps to by the
        /// hour (obelisk, club, pub, benches), the club with its guard at the door, the squat game
        /// "Сиди на картонке" (a station with its cardboards, its own Tolobs and HUD), the
        /// crowd's HUD, and by the car park the Tolobs who ride the Priora.
        /// </summary>
        static partial void Rayon()
        {
            Transform yard = new GameObject("Rayon").transform;
            yard.position = RayonYard;
            // Двор — площадь на 2 см над землёй: сюда механик может пригнать машину.
            Child("Squares", yard, new Vector3(0f, -0.48f, 0f)).gameObject.AddComponent<BoxCollider>().size = new Vector3(48f, 1f, 60f);
            var combat = Config<TolobCombatConfig>();
            var controller = new RuntimeAnimatorController { name = "Tolob", Parameters = TolobParameters() };

            // Места, куда толпа тянется по часам; обелиск и клуб — твёрдые.
            Shape(PrimitiveType.Cube, "Obelisk", yard, new Vector3(0f, 2f, 18f), new Vector3(1f, 4f, 1f), solid: true);
            Shape(PrimitiveType.Cube, "ClubHouse", yard, new Vector3(14f, 2f, -25f), new Vector3(12f, 4f, 6f), solid: true);
            foreach ((TolobPlaceKind kind, Vector3 at, float radius) in new[]
            {
                (TolobPlaceKind.Obelisk, new Vector3(0f, 0f, 18f), 4f), (TolobPlaceKind.Club, new Vector3(14f, 0f, -17f), 3f),
                (TolobPlaceKind.Pub, new Vector3(-15f, 0f, 15f), 3f), (TolobPlaceKind.Benches, new Vector3(15f, 0f, 20f), 3f),
            })
                Child(kind + "Marker", yard, at).gameObject.AddComponent<TolobPlaceMarker>().Configure(kind, radius);

            var crowdConfig = Config<TolobCrowdConfig>();
            crowdConfig.SetProps(TolobProps());
            var camp = Child("TolobCrowd", yard, new Vector3(10f, 0f, 5f)).gameObject;
            camp.AddComponent<NetworkObject>();
            var crowd = camp.AddComponent<TolobCrowd>();
            var tolobs = new Transform[5];
            for (int i = 0; i < tolobs.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / tolobs.Length;
                tolobs[i] = Tolob("Tolob " + i, camp.transform, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2f, -angle * Mathf.Rad2Deg - 90f, combat, controller, i + 1);
            }
            Serialize(crowd, "_tolobs", tolobs);
            Serialize(crowd, "_config", crowdConfig);
            new GameObject("TolobCrowdHud").AddComponent<TolobCrowdHud>().Configure(crowd);

            // Охранник у двери клуба смотрит во двор (на север).
            var guard = Child("ClubGuard", yard, new Vector3(14f, 0f, -21.5f)).gameObject;
            var guardBox = guard.AddComponent<BoxCollider>();
            guardBox.center = Vector3.up;
            guardBox.size = new Vector3(0.6f, 2f, 0.4f);
            Transform guardBody = Child(TolobView.BodyName, guard.transform, Vector3.zero);
            Shape(PrimitiveType.Capsule, TolobView.StandModelName, guardBody, Vector3.zero, Vector3.one, solid: false);
            Shape(PrimitiveType.Capsule, TolobView.SitModelName, guardBody, Vector3.zero, new Vector3(1f, 0.6f, 1f), solid: false);
            var bubble = Child(TolobView.BubbleName, guard.transform, Vector3.up * 2.35f).gameObject.AddComponent<TextMeshPro>();
            guard.AddComponent<ClubGuard>().Configure(Config<ClubGuardConfig>(), bubble, 0f);

            var squat = Station<SquatActivity>("Squat", yard, new Vector3(-12f, 0f, -10f), "Сиди на картонке",
                "Сиди на корточках на своей картонке: упал, встал или сошёл — выбыл", 1, 300f,
                new[] { new Vector3(-3f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(3f, 0f, 0f) }, out ActivityRunner runner);
            Transform station = squat.transform;
            Serialize(squat, "_cardboards", new[] { station.Find("ArenaPoint0"), station.Find("ArenaPoint1"), station.Find("ArenaPoint2"), station.Find("ArenaPoint3") });
            Serialize(squat, "_tolobs", new[]
            {
                Tolob("SquatTolob 0", station, new Vector3(-4f, 0f, 6f), 180f, combat, controller, 11),
                Tolob("SquatTolob 1", station, new Vector3(0f, 0f, 7f), 180f, combat, controller, 12),
                Tolob("SquatTolob 2", station, new Vector3(4f, 0f, 6f), 180f, combat, controller, 13),
            });
            Serialize(squat, "_config", Config<RayonConfig>());
            new GameObject("SquatHud").AddComponent<SquatHud>().Configure(squat, runner);

            PrioraRiders(crowdConfig, combat, controller);
        }

        /// <summary>
        /// The Tolobs by the car park who get into the Priora while its radio plays: its three
        /// passenger seats and its roof are their ride points.
        /// </summary>
        static void PrioraRiders(TolobCrowdConfig config, TolobCombatConfig combat, RuntimeAnimatorController controller)
        {
            var car = GameObject.Find("Priora").GetComponent<Vehicle>();
            var go = new GameObject("PrioraTolobs");
            go.transform.position = PrioraParking + new Vector3(7f, 0f, 0f);
            go.AddComponent<NetworkObject>();
            var riders = go.AddComponent<PrioraTolobs>();
            Serialize(riders, "_tolobs", new[]
            {
                Tolob("PrioraTolob 0", go.transform, new Vector3(0f, 0f, -2f), -90f, combat, controller, 21),
                Tolob("PrioraTolob 1", go.transform, new Vector3(0.5f, 0f, 0f), -90f, combat, controller, 22),
                Tolob("PrioraTolob 2", go.transform, new Vector3(0f, 0f, 2f), -90f, combat, controller, 23),
            });
            Transform body = car.transform;
            Serialize(riders, "_ridePoints", new[] { body.Find("Seat 1"), body.Find("Seat 2"), body.Find("Seat 3"), Child("Roof", body, new Vector3(0f, 1.4f, -0.4f)) });
            Serialize(riders, "_rideSeats", new[] { 1, 2, 3, -1 });
            Serialize(riders, "_config", config);
            Serialize(riders, "_car", car);
            Serialize(riders, "_radio", car.GetComponent<CarRadio>());
        }

        /// <summary>
        /// A Tolob as the scene holds one: the combat target with its animator part, the body with
        /// the standing art (a humanoid animator, the mouth and right-hand sockets) and the squatting
        /// art, and the speech bubble over the head.
        /// </summary>
        static Transform Tolob(string name, Transform parent, Vector3 localPosition, float yaw, TolobCombatConfig combat, RuntimeAnimatorController controller, int seed)
        {
            Transform tolob = Child(name, parent, localPosition);
            tolob.rotation = Quaternion.Euler(0f, yaw, 0f);
            tolob.gameObject.AddComponent<TolobNpc>().Configure(combat, seed);
            tolob.gameObject.AddComponent<TolobAnimator>();
            Transform body = Child(TolobView.BodyName, tolob, Vector3.zero);
            GameObject art = Shape(PrimitiveType.Capsule, TolobView.StandModelName, body, Vector3.zero, Vector3.one, solid: false);
            var animator = art.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            animator.avatar = new Avatar { name = "TolobAvatar", isHuman = true };
            Child("Socket_Mouth", art.transform, new Vector3(0f, 1.55f, 0.12f));
            Child("Socket_Hand_R", art.transform, new Vector3(0.3f, 0.95f, 0f));
            Shape(PrimitiveType.Capsule, TolobView.SitModelName, body, Vector3.zero, new Vector3(1f, 0.6f, 1f), solid: false);
            Child(TolobView.BubbleName, tolob, Vector3.up * 2.1f).gameObject.AddComponent<TextMeshPro>();
            return tolob;
        }

        /// <summary>The Tolob controller's parameters, as TolobAnimator sets them.</summary>
        static AnimatorControllerParameter[] TolobParameters()
        {
            (string name, AnimatorControllerParameterType type)[] all =
            {
                (TolobAnimator.SpeedParam, AnimatorControllerParameterType.Float), (TolobAnimator.SquatParam, AnimatorControllerParameterType.Float),
                (TolobAnimator.TalkParam, AnimatorControllerParameterType.Float), (TolobAnimator.DownParam, AnimatorControllerParameterType.Float),
                (TolobAnimator.FallTrigger, AnimatorControllerParameterType.Trigger), (TolobAnimator.DeadParam, AnimatorControllerParameterType.Float),
                (TolobAnimator.SpitParam, AnimatorControllerParameterType.Float), (TolobAnimator.VariantParam, AnimatorControllerParameterType.Int),
                (TolobAnimator.PhaseParam, AnimatorControllerParameterType.Float), (TolobAnimator.SpitTrigger, AnimatorControllerParameterType.Trigger),
                (TolobAnimator.SneakHitTrigger, AnimatorControllerParameterType.Trigger),
            };
            var parameters = new AnimatorControllerParameter[all.Length];
            for (int i = 0; i < all.Length; i++) parameters[i] = new AnimatorControllerParameter { name = all[i].name, type = all[i].type };
            return parameters;
        }

        /// <summary>The props the Tolobs hold: the two models (blank parts under their names) and their material.</summary>
        static TolobPropsConfig TolobProps()
        {
            var props = Config<TolobPropsConfig>();
            using (UnityEngine.SceneManagement.SceneManager.BuildAssets())
                props.SetAssets(Model("tolob_props", "Prop_Bottle", "Prop_Bottle_Cap", "Prop_Cigarette_Paper", "Prop_Cigarette_Filter", "Prop_Knife_Blade", "Prop_Knife_Handle"),
                    Model("tolob_stick", "Prop_Stick", "Prop_Stick_Grip"), WorldMaterial("TolobProps"));
            return props;
        }

        static GameObject Model(string name, params string[] parts)
        {
            var model = new GameObject(name);
            foreach (string part in parts) Shape(PrimitiveType.Cube, part, model.transform, Vector3.zero, Vector3.one * 0.1f, solid: false);
            return model;
        }
    }
}
