/*
 * One camera view of FocusCamera: the centre and the width of the shown part of the image, in image
 * pixels; the height follows from the view's aspect.
 */
namespace MediaTagger.Services;

public readonly record struct FocusView(double Cx, double Cy, double Width);
