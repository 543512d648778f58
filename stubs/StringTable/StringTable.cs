// Stand-in for App.Strings.StringTable, the program's table of hidden strings, which is not part
// of this source. The strings stay hidden: each member returns the placeholder "str" + its number
// in five digits (GetString8() gives "str00008"). No text is decoded here.
namespace App.Strings
{
    public static class StringTable
    {
        private static string Placeholder(int number)
        {
            return "str" + number.ToString("D5");
        }

        public static string GetString8() => Placeholder(8);
        public static string GetString31() => Placeholder(31);
        public static string GetString54() => Placeholder(54);
        public static string GetString85() => Placeholder(85);
        public static string GetString94() => Placeholder(94);
        public static string GetString95() => Placeholder(95);
        public static string GetString96() => Placeholder(96);
        public static string GetString97() => Placeholder(97);
        public static string GetString98() => Placeholder(98);
        public static string GetString99() => Placeholder(99);
        public static string GetString100() => Placeholder(100);
        public static string GetString101() => Placeholder(101);
        public static string GetString102() => Placeholder(102);
        public static string GetString103() => Placeholder(103);
        public static string GetString104() => Placeholder(104);
        public static string GetString105() => Placeholder(105);
        public static string GetString106() => Placeholder(106);
        public static string GetString107() => Placeholder(107);
        public static string GetString108() => Placeholder(108);
        public static string GetString109() => Placeholder(109);
        public static string GetString110() => Placeholder(110);
        public static string GetString111() => Placeholder(111);
        public static string GetString112() => Placeholder(112);
        public static string GetString113() => Placeholder(113);
        public static string GetString114() => Placeholder(114);
        public static string GetString115() => Placeholder(115);
        public static string GetString116() => Placeholder(116);
        public static string GetString117() => Placeholder(117);
        public static string GetString118() => Placeholder(118);
        public static string GetString119() => Placeholder(119);
        public static string GetString120() => Placeholder(120);
        public static string GetString121() => Placeholder(121);
        public static string GetString122() => Placeholder(122);
        public static string GetString123() => Placeholder(123);
        public static string GetString124() => Placeholder(124);
        public static string GetString125() => Placeholder(125);
        public static string GetString126() => Placeholder(126);
        public static string GetString127() => Placeholder(127);
        public static string GetString128() => Placeholder(128);
        public static string GetString129() => Placeholder(129);
        public static string GetString130() => Placeholder(130);
        public static string GetString131() => Placeholder(131);
        public static string GetString132() => Placeholder(132);
        public static string GetString133() => Placeholder(133);
        public static string GetString134() => Placeholder(134);
        public static string GetString135() => Placeholder(135);
        public static string GetString136() => Placeholder(136);
        public static string GetString156() => Placeholder(156);
        public static string GetString157() => Placeholder(157);
        public static string GetString184() => Placeholder(184);
        public static string GetString195() => Placeholder(195);
        public static string GetString196() => Placeholder(196);
        public static string GetString197() => Placeholder(197);
        public static string GetString198() => Placeholder(198);
        public static string GetString199() => Placeholder(199);
        public static string GetString200() => Placeholder(200);
        public static string GetString201() => Placeholder(201);
        public static string GetString202() => Placeholder(202);
        public static string GetString203() => Placeholder(203);
        public static string GetString204() => Placeholder(204);
        public static string GetString205() => Placeholder(205);
        public static string GetString206() => Placeholder(206);
        public static string GetString207() => Placeholder(207);
        public static string GetString208() => Placeholder(208);
        public static string GetString209() => Placeholder(209);
        public static string GetString210() => Placeholder(210);
        public static string GetString211() => Placeholder(211);
        public static string GetString212() => Placeholder(212);
        public static string GetString213() => Placeholder(213);
        public static string GetString214() => Placeholder(214);
        public static string GetString215() => Placeholder(215);
        public static string GetString216() => Placeholder(216);
        public static string GetString217() => Placeholder(217);
        public static string GetString218() => Placeholder(218);
        public static string GetString219() => Placeholder(219);
        public static string GetString220() => Placeholder(220);
        public static string GetString221() => Placeholder(221);
        public static string GetString222() => Placeholder(222);
        public static string GetString223() => Placeholder(223);
    }
}
