// Stand-in for Path of Valheiman's BaseImplicits: the base property definitions, one field per family.
namespace PassiveTree
{
    public static class BaseImplicits
    {
        public static readonly Implicits.Def D_attack_area = Make("attack_area", "+{0}% attack area");
        public static readonly Implicits.Def D_break_buildup = Make("break_buildup", "+{0}% armor break buildup");
        public static readonly Implicits.Def D_ailment_buildup = Make("ailment_buildup", "+{0}% ailment buildup");
        public static readonly Implicits.Def D_slam_area = Make("slam_area", "+{0}% slam area");
        public static readonly Implicits.Def D_stagger_buildup = Make("stagger_buildup", "+{0}% stagger buildup");
        public static readonly Implicits.Def D_bleed_buildup = Make("bleed_buildup", "+{0}% bleed buildup");
        public static readonly Implicits.Def D_attack_cost = Make("attack_cost", "-{0}% attack stamina cost");
        public static readonly Implicits.Def D_tool_cost = Make("tool_cost", "-{0}% tool stamina cost");
        public static readonly Implicits.Def D_parry_stamina = Make("parry_stamina", "+{0} stamina on parry");
        public static readonly Implicits.Def D_block_cost = Make("block_cost", "-{0}% block stamina cost");
        public static readonly Implicits.Def D_block_stamina = Make("block_stamina", "+{0} stamina on block");
        public static readonly Implicits.Def D_projectile_speed = Make("projectile_speed", "+{0}% projectile speed");
        public static readonly Implicits.Def D_bolt_stagger = Make("bolt_stagger", "+{0}% bolt stagger");
        public static readonly Implicits.Def D_shock_buildup = Make("shock_buildup", "+{0}% shock buildup");
        public static readonly Implicits.Def D_poison_buildup = Make("poison_buildup", "+{0}% poison buildup");
        public static readonly Implicits.Def D_chill_buildup = Make("chill_buildup", "+{0}% chill buildup");
        public static readonly Implicits.Def D_fire_area = Make("fire_area", "+{0}% fire area");
        public static readonly Implicits.Def D_poison_arrow = Make("poison_arrow", "+{0} poison damage");
        public static readonly Implicits.Def D_frost_arrow = Make("frost_arrow", "+{0} frost damage");
        public static readonly Implicits.Def D_fire_arrow = Make("fire_arrow", "+{0} fire damage");
        public static readonly Implicits.Def D_move_speed = Make("move_speed", "+{0}% movement speed");
        public static readonly Implicits.Def D_armor = Make("armor", "+{0}% armor");
        public static readonly Implicits.Def D_eitr_regen = Make("eitr_regen", "+{0}% eitr regeneration");
        public static readonly Implicits.Def D_stamina_regen = Make("stamina_regen", "+{0}% stamina regeneration");

        private static Implicits.Def Make(string id, string text)
        {
            return new Implicits.Def { Id = id, Text = text, Min = 5, Max = 28, Grants = level => new Grant(id, level) };
        }
    }
}
