/*
 * Border shape choices: none, a rectangle, or an oval.
 */
namespace BraviLia {
    public enum BorderStyle {
        None,
        Rectangle,
        Oval,
    }
}
