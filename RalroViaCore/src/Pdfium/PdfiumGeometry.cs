/*
 * Plain float value types: a six-coefficient matrix, a rectangle given by its four edges, and a
 * point, each filled by its constructor.
 */
namespace RalroVia.Core.Pdfium;

public struct FsMatrix
{ public float A, B, C, D, E, F;
  public FsMatrix(float a,float b,float c,float d,float e,float f){A=a;B=b;C=c;D=d;E=e;F=f;} }
public struct FsRectF
{ public float Left, Top, Right, Bottom;
  public FsRectF(float l,float t,float r,float b){Left=l;Top=t;Right=r;Bottom=b;} }
public struct FsPointF
{ public float X, Y;
  public FsPointF(float x,float y){X=x;Y=y;} }
