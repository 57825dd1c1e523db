/*
 * Exposes one static accessor per entry, Text3932 through Text4209. Each accessor returns the
 * DecodedStrings slot with its own number when that slot is non-null, and otherwise returns the
 * result of DecodeAndCache(number, start, length). The start and length pairs tile one unbroken
 * run: each start equals the previous start plus the previous length, so 278 entries cover 2774
 * positions, from 93404 up to 96177. The method name, the slot index and the first argument must
 * stay the same number, and a start must move whenever an earlier length changes.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// Reads slot 3932 and calls DecodeAndCache with 3932, start 93404 and length 3 only when
        /// that slot is null; the ?? operator evaluates its right side lazily, so a non-null slot
        /// skips the call entirely and is returned as is.
        /// </summary>
        public static string Text3932() => DecodedStrings[3932] ?? DecodeAndCache(3932, 93404, 3);

        /// <summary>
        /// Start 93407 is Text3932's start 93404 plus its length 3, so the ranges 93404–93406 and
        /// 93407–93408 touch without overlapping or leaving a gap.
        /// </summary>
        public static string Text3933() => DecodedStrings[3933] ?? DecodeAndCache(3933, 93407, 2);

        public static string Text3934() => DecodedStrings[3934] ?? DecodeAndCache(3934, 93409, 2);

        public static string Text3935() => DecodedStrings[3935] ?? DecodeAndCache(3935, 93411, 2);

        public static string Text3936() => DecodedStrings[3936] ?? DecodeAndCache(3936, 93413, 2);

        /// <summary>
        /// The length rises from 2 to 3 here, but the rule still holds: Text3936's start 93413 plus
        /// its length 2 gives 93415.
        /// </summary>
        public static string Text3937() => DecodedStrings[3937] ?? DecodeAndCache(3937, 93415, 3);

        public static string Text3938() => DecodedStrings[3938] ?? DecodeAndCache(3938, 93418, 3);

        public static string Text3939() => DecodedStrings[3939] ?? DecodeAndCache(3939, 93421, 3);

        public static string Text3940() => DecodedStrings[3940] ?? DecodeAndCache(3940, 93424, 3);

        public static string Text3941() => DecodedStrings[3941] ?? DecodeAndCache(3941, 93427, 3);

        /// <summary>
        /// Text3942 takes 4 positions, 93430 through 93433, so Text3943 starts at 93434; changing
        /// one length by some amount means shifting the start of every later accessor by the same
        /// amount.
        /// </summary>
        public static string Text3942() => DecodedStrings[3942] ?? DecodeAndCache(3942, 93430, 4);

        public static string Text3943() => DecodedStrings[3943] ?? DecodeAndCache(3943, 93434, 3);

        public static string Text3944() => DecodedStrings[3944] ?? DecodeAndCache(3944, 93437, 3);

        public static string Text3945() => DecodedStrings[3945] ?? DecodeAndCache(3945, 93440, 4);

        public static string Text3946() => DecodedStrings[3946] ?? DecodeAndCache(3946, 93444, 3);

        public static string Text3947() => DecodedStrings[3947] ?? DecodeAndCache(3947, 93447, 3);

        public static string Text3948() => DecodedStrings[3948] ?? DecodeAndCache(3948, 93450, 3);

        /// <summary>
        /// With length 6, Text3949 spans 93453 through 93458, and the next start, 93459, matches
        /// that arithmetic.
        /// </summary>
        public static string Text3949() => DecodedStrings[3949] ?? DecodeAndCache(3949, 93453, 6);

        public static string Text3950() => DecodedStrings[3950] ?? DecodeAndCache(3950, 93459, 5);

        public static string Text3951() => DecodedStrings[3951] ?? DecodeAndCache(3951, 93464, 3);

        public static string Text3952() => DecodedStrings[3952] ?? DecodeAndCache(3952, 93467, 2);

        /// <summary>
        /// Text3953 covers 8 positions, 93469 through 93476, the widest range up to this point in
        /// the run.
        /// </summary>
        public static string Text3953() => DecodedStrings[3953] ?? DecodeAndCache(3953, 93469, 8);

        public static string Text3954() => DecodedStrings[3954] ?? DecodeAndCache(3954, 93477, 4);

        public static string Text3955() => DecodedStrings[3955] ?? DecodeAndCache(3955, 93481, 4);

        public static string Text3956() => DecodedStrings[3956] ?? DecodeAndCache(3956, 93485, 4);

        public static string Text3957() => DecodedStrings[3957] ?? DecodeAndCache(3957, 93489, 3);

        public static string Text3958() => DecodedStrings[3958] ?? DecodeAndCache(3958, 93492, 3);

        public static string Text3959() => DecodedStrings[3959] ?? DecodeAndCache(3959, 93495, 3);

        public static string Text3960() => DecodedStrings[3960] ?? DecodeAndCache(3960, 93498, 3);

        public static string Text3961() => DecodedStrings[3961] ?? DecodeAndCache(3961, 93501, 2);

        public static string Text3962() => DecodedStrings[3962] ?? DecodeAndCache(3962, 93503, 4);

        /// <summary>
        /// Text3963 is the first entry with length 10: 93507 plus 10 gives 93517, where Text3964
        /// begins.
        /// </summary>
        public static string Text3963() => DecodedStrings[3963] ?? DecodeAndCache(3963, 93507, 10);

        public static string Text3964() => DecodedStrings[3964] ?? DecodeAndCache(3964, 93517, 5);

        /// <summary>
        /// Text3965 spans 15 positions: 93522 plus 15 gives Text3966's start, 93537.
        /// </summary>
        public static string Text3965() => DecodedStrings[3965] ?? DecodeAndCache(3965, 93522, 15);

        public static string Text3966() => DecodedStrings[3966] ?? DecodeAndCache(3966, 93537, 10);

        public static string Text3967() => DecodedStrings[3967] ?? DecodeAndCache(3967, 93547, 2);

        public static string Text3968() => DecodedStrings[3968] ?? DecodeAndCache(3968, 93549, 2);

        /// <summary>
        /// Text3969 passes length 1, the smallest used in this table, so it covers position 93551
        /// alone and the next start is 93552.
        /// </summary>
        public static string Text3969() => DecodedStrings[3969] ?? DecodeAndCache(3969, 93551, 1);

        public static string Text3970() => DecodedStrings[3970] ?? DecodeAndCache(3970, 93552, 6);

        public static string Text3971() => DecodedStrings[3971] ?? DecodeAndCache(3971, 93558, 6);

        public static string Text3972() => DecodedStrings[3972] ?? DecodeAndCache(3972, 93564, 6);

        public static string Text3973() => DecodedStrings[3973] ?? DecodeAndCache(3973, 93570, 5);

        public static string Text3974() => DecodedStrings[3974] ?? DecodeAndCache(3974, 93575, 5);

        public static string Text3975() => DecodedStrings[3975] ?? DecodeAndCache(3975, 93580, 10);

        public static string Text3976() => DecodedStrings[3976] ?? DecodeAndCache(3976, 93590, 3);

        public static string Text3977() => DecodedStrings[3977] ?? DecodeAndCache(3977, 93593, 3);

        public static string Text3978() => DecodedStrings[3978] ?? DecodeAndCache(3978, 93596, 3);

        /// <summary>
        /// Text3979 covers 17 positions, 93599 through 93615, and Text3980 starts at 93616.
        /// </summary>
        public static string Text3979() => DecodedStrings[3979] ?? DecodeAndCache(3979, 93599, 17);

        public static string Text3980() => DecodedStrings[3980] ?? DecodeAndCache(3980, 93616, 14);

        public static string Text3981() => DecodedStrings[3981] ?? DecodeAndCache(3981, 93630, 11);

        public static string Text3982() => DecodedStrings[3982] ?? DecodeAndCache(3982, 93641, 8);

        public static string Text3983() => DecodedStrings[3983] ?? DecodeAndCache(3983, 93649, 4);

        public static string Text3984() => DecodedStrings[3984] ?? DecodeAndCache(3984, 93653, 9);

        /// <summary>
        /// Text3985, Text3986 and Text3987 all have length 11, so their starts step by 11: 93662,
        /// 93673, 93684, then 93695 for Text3988.
        /// </summary>
        public static string Text3985() => DecodedStrings[3985] ?? DecodeAndCache(3985, 93662, 11);

        public static string Text3986() => DecodedStrings[3986] ?? DecodeAndCache(3986, 93673, 11);

        public static string Text3987() => DecodedStrings[3987] ?? DecodeAndCache(3987, 93684, 11);

        public static string Text3988() => DecodedStrings[3988] ?? DecodeAndCache(3988, 93695, 2);

        public static string Text3989() => DecodedStrings[3989] ?? DecodeAndCache(3989, 93697, 2);

        public static string Text3990() => DecodedStrings[3990] ?? DecodeAndCache(3990, 93699, 8);

        public static string Text3991() => DecodedStrings[3991] ?? DecodeAndCache(3991, 93707, 8);

        public static string Text3992() => DecodedStrings[3992] ?? DecodeAndCache(3992, 93715, 8);

        public static string Text3993() => DecodedStrings[3993] ?? DecodeAndCache(3993, 93723, 6);

        public static string Text3994() => DecodedStrings[3994] ?? DecodeAndCache(3994, 93729, 9);

        public static string Text3995() => DecodedStrings[3995] ?? DecodeAndCache(3995, 93738, 9);

        public static string Text3996() => DecodedStrings[3996] ?? DecodeAndCache(3996, 93747, 5);

        public static string Text3997() => DecodedStrings[3997] ?? DecodeAndCache(3997, 93752, 5);

        public static string Text3998() => DecodedStrings[3998] ?? DecodeAndCache(3998, 93757, 5);

        public static string Text3999() => DecodedStrings[3999] ?? DecodeAndCache(3999, 93762, 5);

        /// <summary>
        /// The method number, the DecodedStrings index and the first argument to DecodeAndCache are
        /// all 4000; renumbering one of them alone would make the slot that is read and the number
        /// that is passed disagree.
        /// </summary>
        public static string Text4000() => DecodedStrings[4000] ?? DecodeAndCache(4000, 93767, 12);

        public static string Text4001() => DecodedStrings[4001] ?? DecodeAndCache(4001, 93779, 10);

        public static string Text4002() => DecodedStrings[4002] ?? DecodeAndCache(4002, 93789, 3);

        public static string Text4003() => DecodedStrings[4003] ?? DecodeAndCache(4003, 93792, 13);

        public static string Text4004() => DecodedStrings[4004] ?? DecodeAndCache(4004, 93805, 16);

        public static string Text4005() => DecodedStrings[4005] ?? DecodeAndCache(4005, 93821, 10);

        public static string Text4006() => DecodedStrings[4006] ?? DecodeAndCache(4006, 93831, 8);

        public static string Text4007() => DecodedStrings[4007] ?? DecodeAndCache(4007, 93839, 8);

        public static string Text4008() => DecodedStrings[4008] ?? DecodeAndCache(4008, 93847, 7);

        public static string Text4009() => DecodedStrings[4009] ?? DecodeAndCache(4009, 93854, 12);

        public static string Text4010() => DecodedStrings[4010] ?? DecodeAndCache(4010, 93866, 14);

        public static string Text4011() => DecodedStrings[4011] ?? DecodeAndCache(4011, 93880, 14);

        public static string Text4012() => DecodedStrings[4012] ?? DecodeAndCache(4012, 93894, 17);

        public static string Text4013() => DecodedStrings[4013] ?? DecodeAndCache(4013, 93911, 14);

        public static string Text4014() => DecodedStrings[4014] ?? DecodeAndCache(4014, 93925, 7);

        public static string Text4015() => DecodedStrings[4015] ?? DecodeAndCache(4015, 93932, 12);

        public static string Text4016() => DecodedStrings[4016] ?? DecodeAndCache(4016, 93944, 4);

        public static string Text4017() => DecodedStrings[4017] ?? DecodeAndCache(4017, 93948, 8);

        public static string Text4018() => DecodedStrings[4018] ?? DecodeAndCache(4018, 93956, 13);

        public static string Text4019() => DecodedStrings[4019] ?? DecodeAndCache(4019, 93969, 14);

        public static string Text4020() => DecodedStrings[4020] ?? DecodeAndCache(4020, 93983, 8);

        public static string Text4021() => DecodedStrings[4021] ?? DecodeAndCache(4021, 93991, 15);

        public static string Text4022() => DecodedStrings[4022] ?? DecodeAndCache(4022, 94006, 14);

        /// <summary>
        /// Text4023 has length 18: 94020 plus 18 gives 94038 for Text4024.
        /// </summary>
        public static string Text4023() => DecodedStrings[4023] ?? DecodeAndCache(4023, 94020, 18);

        public static string Text4024() => DecodedStrings[4024] ?? DecodeAndCache(4024, 94038, 17);

        public static string Text4025() => DecodedStrings[4025] ?? DecodeAndCache(4025, 94055, 11);

        public static string Text4026() => DecodedStrings[4026] ?? DecodeAndCache(4026, 94066, 11);

        public static string Text4027() => DecodedStrings[4027] ?? DecodeAndCache(4027, 94077, 11);

        public static string Text4028() => DecodedStrings[4028] ?? DecodeAndCache(4028, 94088, 14);

        public static string Text4029() => DecodedStrings[4029] ?? DecodeAndCache(4029, 94102, 14);

        public static string Text4030() => DecodedStrings[4030] ?? DecodeAndCache(4030, 94116, 2);

        public static string Text4031() => DecodedStrings[4031] ?? DecodeAndCache(4031, 94118, 3);

        /// <summary>
        /// Text4032 covers 39 positions, 94121 through 94159, so Text4033 begins at 94160.
        /// </summary>
        public static string Text4032() => DecodedStrings[4032] ?? DecodeAndCache(4032, 94121, 39);

        public static string Text4033() => DecodedStrings[4033] ?? DecodeAndCache(4033, 94160, 5);

        public static string Text4034() => DecodedStrings[4034] ?? DecodeAndCache(4034, 94165, 21);

        public static string Text4035() => DecodedStrings[4035] ?? DecodeAndCache(4035, 94186, 2);

        public static string Text4036() => DecodedStrings[4036] ?? DecodeAndCache(4036, 94188, 11);

        public static string Text4037() => DecodedStrings[4037] ?? DecodeAndCache(4037, 94199, 7);

        public static string Text4038() => DecodedStrings[4038] ?? DecodeAndCache(4038, 94206, 10);

        public static string Text4039() => DecodedStrings[4039] ?? DecodeAndCache(4039, 94216, 13);

        public static string Text4040() => DecodedStrings[4040] ?? DecodeAndCache(4040, 94229, 9);

        public static string Text4041() => DecodedStrings[4041] ?? DecodeAndCache(4041, 94238, 9);

        public static string Text4042() => DecodedStrings[4042] ?? DecodeAndCache(4042, 94247, 13);

        public static string Text4043() => DecodedStrings[4043] ?? DecodeAndCache(4043, 94260, 12);

        public static string Text4044() => DecodedStrings[4044] ?? DecodeAndCache(4044, 94272, 12);

        public static string Text4045() => DecodedStrings[4045] ?? DecodeAndCache(4045, 94284, 11);

        public static string Text4046() => DecodedStrings[4046] ?? DecodeAndCache(4046, 94295, 3);

        public static string Text4047() => DecodedStrings[4047] ?? DecodeAndCache(4047, 94298, 22);

        public static string Text4048() => DecodedStrings[4048] ?? DecodeAndCache(4048, 94320, 13);

        public static string Text4049() => DecodedStrings[4049] ?? DecodeAndCache(4049, 94333, 14);

        public static string Text4050() => DecodedStrings[4050] ?? DecodeAndCache(4050, 94347, 4);

        public static string Text4051() => DecodedStrings[4051] ?? DecodeAndCache(4051, 94351, 10);

        public static string Text4052() => DecodedStrings[4052] ?? DecodeAndCache(4052, 94361, 11);

        public static string Text4053() => DecodedStrings[4053] ?? DecodeAndCache(4053, 94372, 4);

        public static string Text4054() => DecodedStrings[4054] ?? DecodeAndCache(4054, 94376, 16);

        /// <summary>
        /// Text4055 and Text4056 each have length 1, at 94392 and 94393, so Text4057 begins at
        /// 94394.
        /// </summary>
        public static string Text4055() => DecodedStrings[4055] ?? DecodeAndCache(4055, 94392, 1);

        public static string Text4056() => DecodedStrings[4056] ?? DecodeAndCache(4056, 94393, 1);

        public static string Text4057() => DecodedStrings[4057] ?? DecodeAndCache(4057, 94394, 5);

        /// <summary>
        /// Text4058 has the largest length in this table, 62, spanning 94399 through 94460;
        /// Text4059 starts at 94461.
        /// </summary>
        public static string Text4058() => DecodedStrings[4058] ?? DecodeAndCache(4058, 94399, 62);

        public static string Text4059() => DecodedStrings[4059] ?? DecodeAndCache(4059, 94461, 7);

        public static string Text4060() => DecodedStrings[4060] ?? DecodeAndCache(4060, 94468, 9);

        public static string Text4061() => DecodedStrings[4061] ?? DecodeAndCache(4061, 94477, 4);

        public static string Text4062() => DecodedStrings[4062] ?? DecodeAndCache(4062, 94481, 4);

        public static string Text4063() => DecodedStrings[4063] ?? DecodeAndCache(4063, 94485, 11);

        public static string Text4064() => DecodedStrings[4064] ?? DecodeAndCache(4064, 94496, 6);

        public static string Text4065() => DecodedStrings[4065] ?? DecodeAndCache(4065, 94502, 12);

        public static string Text4066() => DecodedStrings[4066] ?? DecodeAndCache(4066, 94514, 15);

        public static string Text4067() => DecodedStrings[4067] ?? DecodeAndCache(4067, 94529, 13);

        public static string Text4068() => DecodedStrings[4068] ?? DecodeAndCache(4068, 94542, 4);

        /// <summary>
        /// Text4069 covers 30 positions: 94546 plus 30 gives 94576.
        /// </summary>
        public static string Text4069() => DecodedStrings[4069] ?? DecodeAndCache(4069, 94546, 30);

        public static string Text4070() => DecodedStrings[4070] ?? DecodeAndCache(4070, 94576, 4);

        public static string Text4071() => DecodedStrings[4071] ?? DecodeAndCache(4071, 94580, 4);

        public static string Text4072() => DecodedStrings[4072] ?? DecodeAndCache(4072, 94584, 3);

        public static string Text4073() => DecodedStrings[4073] ?? DecodeAndCache(4073, 94587, 9);

        public static string Text4074() => DecodedStrings[4074] ?? DecodeAndCache(4074, 94596, 9);

        public static string Text4075() => DecodedStrings[4075] ?? DecodeAndCache(4075, 94605, 15);

        /// <summary>
        /// Text4076 through Text4080 all have length 4, so their starts are 94620, 94624, 94628,
        /// 94632 and 94636, and Text4081 begins at 94640.
        /// </summary>
        public static string Text4076() => DecodedStrings[4076] ?? DecodeAndCache(4076, 94620, 4);

        public static string Text4077() => DecodedStrings[4077] ?? DecodeAndCache(4077, 94624, 4);

        public static string Text4078() => DecodedStrings[4078] ?? DecodeAndCache(4078, 94628, 4);

        public static string Text4079() => DecodedStrings[4079] ?? DecodeAndCache(4079, 94632, 4);

        public static string Text4080() => DecodedStrings[4080] ?? DecodeAndCache(4080, 94636, 4);

        /// <summary>
        /// Text4081 covers 30 positions, as Text4069 does: 94640 plus 30 gives 94670.
        /// </summary>
        public static string Text4081() => DecodedStrings[4081] ?? DecodeAndCache(4081, 94640, 30);

        public static string Text4082() => DecodedStrings[4082] ?? DecodeAndCache(4082, 94670, 8);

        public static string Text4083() => DecodedStrings[4083] ?? DecodeAndCache(4083, 94678, 13);

        public static string Text4084() => DecodedStrings[4084] ?? DecodeAndCache(4084, 94691, 11);

        public static string Text4085() => DecodedStrings[4085] ?? DecodeAndCache(4085, 94702, 11);

        public static string Text4086() => DecodedStrings[4086] ?? DecodeAndCache(4086, 94713, 11);

        public static string Text4087() => DecodedStrings[4087] ?? DecodeAndCache(4087, 94724, 13);

        public static string Text4088() => DecodedStrings[4088] ?? DecodeAndCache(4088, 94737, 24);

        public static string Text4089() => DecodedStrings[4089] ?? DecodeAndCache(4089, 94761, 23);

        /// <summary>
        /// Text4090 has length 1, covering only 94784, and Text4091 starts at 94785.
        /// </summary>
        public static string Text4090() => DecodedStrings[4090] ?? DecodeAndCache(4090, 94784, 1);

        public static string Text4091() => DecodedStrings[4091] ?? DecodeAndCache(4091, 94785, 3);

        public static string Text4092() => DecodedStrings[4092] ?? DecodeAndCache(4092, 94788, 4);

        public static string Text4093() => DecodedStrings[4093] ?? DecodeAndCache(4093, 94792, 11);

        public static string Text4094() => DecodedStrings[4094] ?? DecodeAndCache(4094, 94803, 7);

        public static string Text4095() => DecodedStrings[4095] ?? DecodeAndCache(4095, 94810, 9);

        public static string Text4096() => DecodedStrings[4096] ?? DecodeAndCache(4096, 94819, 4);

        public static string Text4097() => DecodedStrings[4097] ?? DecodeAndCache(4097, 94823, 12);

        public static string Text4098() => DecodedStrings[4098] ?? DecodeAndCache(4098, 94835, 5);

        /// <summary>
        /// Text4099 covers 28 positions: 94840 plus 28 gives 94868.
        /// </summary>
        public static string Text4099() => DecodedStrings[4099] ?? DecodeAndCache(4099, 94840, 28);

        public static string Text4100() => DecodedStrings[4100] ?? DecodeAndCache(4100, 94868, 7);

        /// <summary>
        /// Text4101 through Text4107 are seven consecutive length-4 entries starting at 94875 and
        /// ending with 94899; 94899 plus 4 gives 94903, the start of Text4108.
        /// </summary>
        public static string Text4101() => DecodedStrings[4101] ?? DecodeAndCache(4101, 94875, 4);

        public static string Text4102() => DecodedStrings[4102] ?? DecodeAndCache(4102, 94879, 4);

        public static string Text4103() => DecodedStrings[4103] ?? DecodeAndCache(4103, 94883, 4);

        public static string Text4104() => DecodedStrings[4104] ?? DecodeAndCache(4104, 94887, 4);

        public static string Text4105() => DecodedStrings[4105] ?? DecodeAndCache(4105, 94891, 4);

        public static string Text4106() => DecodedStrings[4106] ?? DecodeAndCache(4106, 94895, 4);

        public static string Text4107() => DecodedStrings[4107] ?? DecodeAndCache(4107, 94899, 4);

        public static string Text4108() => DecodedStrings[4108] ?? DecodeAndCache(4108, 94903, 23);

        public static string Text4109() => DecodedStrings[4109] ?? DecodeAndCache(4109, 94926, 4);

        public static string Text4110() => DecodedStrings[4110] ?? DecodeAndCache(4110, 94930, 10);

        public static string Text4111() => DecodedStrings[4111] ?? DecodeAndCache(4111, 94940, 15);

        public static string Text4112() => DecodedStrings[4112] ?? DecodeAndCache(4112, 94955, 4);

        public static string Text4113() => DecodedStrings[4113] ?? DecodeAndCache(4113, 94959, 19);

        public static string Text4114() => DecodedStrings[4114] ?? DecodeAndCache(4114, 94978, 16);

        /// <summary>
        /// Text4115 covers 33 positions, 94994 through 95026, so Text4116 starts at 95027.
        /// </summary>
        public static string Text4115() => DecodedStrings[4115] ?? DecodeAndCache(4115, 94994, 33);

        public static string Text4116() => DecodedStrings[4116] ?? DecodeAndCache(4116, 95027, 7);

        public static string Text4117() => DecodedStrings[4117] ?? DecodeAndCache(4117, 95034, 20);

        public static string Text4118() => DecodedStrings[4118] ?? DecodeAndCache(4118, 95054, 4);

        /// <summary>
        /// Text4119 has length 32: 95058 plus 32 gives 95090.
        /// </summary>
        public static string Text4119() => DecodedStrings[4119] ?? DecodeAndCache(4119, 95058, 32);

        public static string Text4120() => DecodedStrings[4120] ?? DecodeAndCache(4120, 95090, 8);

        public static string Text4121() => DecodedStrings[4121] ?? DecodeAndCache(4121, 95098, 21);

        public static string Text4122() => DecodedStrings[4122] ?? DecodeAndCache(4122, 95119, 24);

        public static string Text4123() => DecodedStrings[4123] ?? DecodeAndCache(4123, 95143, 7);

        public static string Text4124() => DecodedStrings[4124] ?? DecodeAndCache(4124, 95150, 3);

        public static string Text4125() => DecodedStrings[4125] ?? DecodeAndCache(4125, 95153, 3);

        public static string Text4126() => DecodedStrings[4126] ?? DecodeAndCache(4126, 95156, 6);

        public static string Text4127() => DecodedStrings[4127] ?? DecodeAndCache(4127, 95162, 7);

        public static string Text4128() => DecodedStrings[4128] ?? DecodeAndCache(4128, 95169, 7);

        public static string Text4129() => DecodedStrings[4129] ?? DecodeAndCache(4129, 95176, 6);

        public static string Text4130() => DecodedStrings[4130] ?? DecodeAndCache(4130, 95182, 11);

        public static string Text4131() => DecodedStrings[4131] ?? DecodeAndCache(4131, 95193, 10);

        public static string Text4132() => DecodedStrings[4132] ?? DecodeAndCache(4132, 95203, 8);

        public static string Text4133() => DecodedStrings[4133] ?? DecodeAndCache(4133, 95211, 15);

        public static string Text4134() => DecodedStrings[4134] ?? DecodeAndCache(4134, 95226, 10);

        public static string Text4135() => DecodedStrings[4135] ?? DecodeAndCache(4135, 95236, 15);

        public static string Text4136() => DecodedStrings[4136] ?? DecodeAndCache(4136, 95251, 8);

        public static string Text4137() => DecodedStrings[4137] ?? DecodeAndCache(4137, 95259, 9);

        /// <summary>
        /// Text4138 has length 2, covering 95268 and 95269.
        /// </summary>
        public static string Text4138() => DecodedStrings[4138] ?? DecodeAndCache(4138, 95268, 2);

        public static string Text4139() => DecodedStrings[4139] ?? DecodeAndCache(4139, 95270, 5);

        public static string Text4140() => DecodedStrings[4140] ?? DecodeAndCache(4140, 95275, 3);

        public static string Text4141() => DecodedStrings[4141] ?? DecodeAndCache(4141, 95278, 5);

        public static string Text4142() => DecodedStrings[4142] ?? DecodeAndCache(4142, 95283, 3);

        public static string Text4143() => DecodedStrings[4143] ?? DecodeAndCache(4143, 95286, 12);

        public static string Text4144() => DecodedStrings[4144] ?? DecodeAndCache(4144, 95298, 2);

        public static string Text4145() => DecodedStrings[4145] ?? DecodeAndCache(4145, 95300, 11);

        public static string Text4146() => DecodedStrings[4146] ?? DecodeAndCache(4146, 95311, 10);

        public static string Text4147() => DecodedStrings[4147] ?? DecodeAndCache(4147, 95321, 8);

        public static string Text4148() => DecodedStrings[4148] ?? DecodeAndCache(4148, 95329, 10);

        public static string Text4149() => DecodedStrings[4149] ?? DecodeAndCache(4149, 95339, 21);

        public static string Text4150() => DecodedStrings[4150] ?? DecodeAndCache(4150, 95360, 13);

        public static string Text4151() => DecodedStrings[4151] ?? DecodeAndCache(4151, 95373, 10);

        /// <summary>
        /// Text4152 has the second-largest length, 41, covering 95383 through 95423; Text4153 then
        /// starts at 95424.
        /// </summary>
        public static string Text4152() => DecodedStrings[4152] ?? DecodeAndCache(4152, 95383, 41);

        /// <summary>
        /// Text4153 adds 27 more: 95424 plus 27 gives 95451.
        /// </summary>
        public static string Text4153() => DecodedStrings[4153] ?? DecodeAndCache(4153, 95424, 27);

        public static string Text4154() => DecodedStrings[4154] ?? DecodeAndCache(4154, 95451, 20);

        public static string Text4155() => DecodedStrings[4155] ?? DecodeAndCache(4155, 95471, 7);

        public static string Text4156() => DecodedStrings[4156] ?? DecodeAndCache(4156, 95478, 9);

        public static string Text4157() => DecodedStrings[4157] ?? DecodeAndCache(4157, 95487, 12);

        public static string Text4158() => DecodedStrings[4158] ?? DecodeAndCache(4158, 95499, 11);

        public static string Text4159() => DecodedStrings[4159] ?? DecodeAndCache(4159, 95510, 10);

        public static string Text4160() => DecodedStrings[4160] ?? DecodeAndCache(4160, 95520, 9);

        public static string Text4161() => DecodedStrings[4161] ?? DecodeAndCache(4161, 95529, 15);

        public static string Text4162() => DecodedStrings[4162] ?? DecodeAndCache(4162, 95544, 17);

        public static string Text4163() => DecodedStrings[4163] ?? DecodeAndCache(4163, 95561, 5);

        public static string Text4164() => DecodedStrings[4164] ?? DecodeAndCache(4164, 95566, 12);

        public static string Text4165() => DecodedStrings[4165] ?? DecodeAndCache(4165, 95578, 7);

        public static string Text4166() => DecodedStrings[4166] ?? DecodeAndCache(4166, 95585, 11);

        public static string Text4167() => DecodedStrings[4167] ?? DecodeAndCache(4167, 95596, 13);

        public static string Text4168() => DecodedStrings[4168] ?? DecodeAndCache(4168, 95609, 7);

        public static string Text4169() => DecodedStrings[4169] ?? DecodeAndCache(4169, 95616, 11);

        public static string Text4170() => DecodedStrings[4170] ?? DecodeAndCache(4170, 95627, 6);

        public static string Text4171() => DecodedStrings[4171] ?? DecodeAndCache(4171, 95633, 10);

        public static string Text4172() => DecodedStrings[4172] ?? DecodeAndCache(4172, 95643, 5);

        public static string Text4173() => DecodedStrings[4173] ?? DecodeAndCache(4173, 95648, 13);

        public static string Text4174() => DecodedStrings[4174] ?? DecodeAndCache(4174, 95661, 7);

        public static string Text4175() => DecodedStrings[4175] ?? DecodeAndCache(4175, 95668, 21);

        public static string Text4176() => DecodedStrings[4176] ?? DecodeAndCache(4176, 95689, 17);

        public static string Text4177() => DecodedStrings[4177] ?? DecodeAndCache(4177, 95706, 19);

        public static string Text4178() => DecodedStrings[4178] ?? DecodeAndCache(4178, 95725, 11);

        public static string Text4179() => DecodedStrings[4179] ?? DecodeAndCache(4179, 95736, 11);

        public static string Text4180() => DecodedStrings[4180] ?? DecodeAndCache(4180, 95747, 22);

        public static string Text4181() => DecodedStrings[4181] ?? DecodeAndCache(4181, 95769, 24);

        public static string Text4182() => DecodedStrings[4182] ?? DecodeAndCache(4182, 95793, 20);

        public static string Text4183() => DecodedStrings[4183] ?? DecodeAndCache(4183, 95813, 10);

        /// <summary>
        /// Text4184 covers 25 positions: 95823 plus 25 gives 95848.
        /// </summary>
        public static string Text4184() => DecodedStrings[4184] ?? DecodeAndCache(4184, 95823, 25);

        public static string Text4185() => DecodedStrings[4185] ?? DecodeAndCache(4185, 95848, 12);

        /// <summary>
        /// Text4186 has length 27: 95860 plus 27 gives 95887.
        /// </summary>
        public static string Text4186() => DecodedStrings[4186] ?? DecodeAndCache(4186, 95860, 27);

        public static string Text4187() => DecodedStrings[4187] ?? DecodeAndCache(4187, 95887, 13);

        public static string Text4188() => DecodedStrings[4188] ?? DecodeAndCache(4188, 95900, 17);

        public static string Text4189() => DecodedStrings[4189] ?? DecodeAndCache(4189, 95917, 9);

        public static string Text4190() => DecodedStrings[4190] ?? DecodeAndCache(4190, 95926, 15);

        public static string Text4191() => DecodedStrings[4191] ?? DecodeAndCache(4191, 95941, 23);

        public static string Text4192() => DecodedStrings[4192] ?? DecodeAndCache(4192, 95964, 18);

        public static string Text4193() => DecodedStrings[4193] ?? DecodeAndCache(4193, 95982, 11);

        public static string Text4194() => DecodedStrings[4194] ?? DecodeAndCache(4194, 95993, 16);

        public static string Text4195() => DecodedStrings[4195] ?? DecodeAndCache(4195, 96009, 19);

        public static string Text4196() => DecodedStrings[4196] ?? DecodeAndCache(4196, 96028, 21);

        public static string Text4197() => DecodedStrings[4197] ?? DecodeAndCache(4197, 96049, 13);

        public static string Text4198() => DecodedStrings[4198] ?? DecodeAndCache(4198, 96062, 18);

        public static string Text4199() => DecodedStrings[4199] ?? DecodeAndCache(4199, 96080, 4);

        /// <summary>
        /// Text4200 and Text4201 both have length 10, so their starts are 96084 and 96094 and
        /// Text4202 begins at 96104.
        /// </summary>
        public static string Text4200() => DecodedStrings[4200] ?? DecodeAndCache(4200, 96084, 10);

        public static string Text4201() => DecodedStrings[4201] ?? DecodeAndCache(4201, 96094, 10);

        public static string Text4202() => DecodedStrings[4202] ?? DecodeAndCache(4202, 96104, 6);

        public static string Text4203() => DecodedStrings[4203] ?? DecodeAndCache(4203, 96110, 13);

        public static string Text4204() => DecodedStrings[4204] ?? DecodeAndCache(4204, 96123, 5);

        public static string Text4205() => DecodedStrings[4205] ?? DecodeAndCache(4205, 96128, 5);

        public static string Text4206() => DecodedStrings[4206] ?? DecodeAndCache(4206, 96133, 13);

        public static string Text4207() => DecodedStrings[4207] ?? DecodeAndCache(4207, 96146, 13);

        /// <summary>
        /// Text4208 has length 4: 96159 plus 4 gives 96163 for the last entry.
        /// </summary>
        public static string Text4208() => DecodedStrings[4208] ?? DecodeAndCache(4208, 96159, 4);

        /// <summary>
        /// Text4209 is the last accessor and covers 96163 through 96177; that is the highest
        /// position passed here, closing a run of 96178 − 93404 = 2774 positions.
        /// </summary>
        public static string Text4209() => DecodedStrings[4209] ?? DecodeAndCache(4209, 96163, 15);
    }
}
