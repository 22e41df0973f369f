/*
 * Stand-in for the template engine iengine_ansi_iso.dll that the scanner's core library uses.
 * The real engine can't be had here; this one makes a template from a grey image (the ridge
 * orientation of each 16 x 16 block) and matches two such templates by comparing the
 * orientations block by block. Its interface is the stand-in core's own.
 */
#include <math.h>
#include <string.h>

#define BLOCK 16
#define BACKGROUND 255
#define ORIENTATIONS 16
#define HEADER 4

/*
 * Makes a template of the width x height grey image: 'I', 'E', then the block grid's width and
 * height, then one byte a block, its ridge orientation (0 to 15 over 180 degrees) or BACKGROUND.
 * tmpl needs room for 4 + (width / 16) * (height / 16) bytes. Returns 0, or -1 on bad input.
 */
int iengine_create_template(const unsigned char *image, int width, int height, unsigned char *tmpl, int *tmplLen)
{
    int bw = width / BLOCK, bh = height / BLOCK;
    if (image == NULL || tmpl == NULL || tmplLen == NULL || bw < 1 || bh < 1 || bw > 255 || bh > 255)
    {
        return -1;
    }
    tmpl[0] = 'I';
    tmpl[1] = 'E';
    tmpl[2] = (unsigned char)bw;
    tmpl[3] = (unsigned char)bh;
    for (int by = 0; by < bh; by++)
    {
        for (int bx = 0; bx < bw; bx++)
        {
            double gxx = 0, gyy = 0, gxy = 0;
            for (int y = by * BLOCK; y < (by + 1) * BLOCK; y++)
            {
                for (int x = bx * BLOCK; x < (bx + 1) * BLOCK; x++)
                {
                    int xl = x > 0 ? x - 1 : x, xr = x < width - 1 ? x + 1 : x;
                    int yt = y > 0 ? y - 1 : y, yb = y < height - 1 ? y + 1 : y;
                    double gx = image[y * width + xr] - image[y * width + xl];
                    double gy = image[yb * width + x] - image[yt * width + x];
                    gxx += gx * gx;
                    gyy += gy * gy;
                    gxy += gx * gy;
                }
            }
            double energy = gxx + gyy;
            double coherence = energy > 0 ? sqrt((gxx - gyy) * (gxx - gyy) + 4 * gxy * gxy) / energy : 0;
            unsigned char code = BACKGROUND;
            if (energy / (BLOCK * BLOCK) > 100 && coherence > 0.2)
            {
                /* Ridges run across the dominant gradient. */
                double angle = 0.5 * atan2(2 * gxy, gxx - gyy) + M_PI / 2;
                code = (unsigned char)((int)floor(angle / M_PI * ORIENTATIONS + 0.5) % ORIENTATIONS);
            }
            tmpl[HEADER + by * bw + bx] = code;
        }
    }
    *tmplLen = HEADER + bw * bh;
    return 0;
}

/*
 * Matches two templates of this engine: over the blocks that hold ridges in either, each block
 * that holds ridges in both adds 1 for the same orientation, falling to 0 at three orientation
 * steps (about 34 degrees) apart. Score 0 to 100. Returns 0, or -1 for a malformed template.
 */
int iengine_match(const unsigned char *a, int aLen, const unsigned char *b, int bLen, int *score)
{
    if (a == NULL || b == NULL || score == NULL || aLen < HEADER || bLen < HEADER
        || a[0] != 'I' || a[1] != 'E' || b[0] != 'I' || b[1] != 'E'
        || aLen != HEADER + a[2] * a[3] || bLen != HEADER + b[2] * b[3])
    {
        return -1;
    }
    *score = 0;
    if (a[2] != b[2] || a[3] != b[3])
    {
        return 0;
    }
    double similar = 0;
    int either = 0;
    for (int i = HEADER; i < aLen; i++)
    {
        if (a[i] == BACKGROUND && b[i] == BACKGROUND)
        {
            continue;
        }
        either++;
        if (a[i] != BACKGROUND && b[i] != BACKGROUND)
        {
            int d = a[i] > b[i] ? a[i] - b[i] : b[i] - a[i];
            if (d > ORIENTATIONS / 2)
            {
                d = ORIENTATIONS - d;
            }
            similar += d < 3 ? 1.0 - d / 3.0 : 0;
        }
    }
    *score = either > 0 ? (int)(100 * similar / either + 0.5) : 0;
    return 0;
}
