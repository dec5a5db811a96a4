/*
 * Stand-in for Intel MKL's mkl_rt.2.dll, off Windows only: the functions that
 * PostProcessingCommon's MKLUtils (class MKL) imports, with the argument types MKLUtils
 * passes, written over FFTW3 (single precision, libfftw3f with its threads library).
 * Vector maths: vsSub, vsMul, vcMul, vcMulByConj, vcConj, vcAbs, cblas_sscal.
 * DFTI: single-precision real descriptors of rank 1 to 3, conjugate-even data as COMPLEX_COMPLEX
 * in CCE format, in place, with the INPUT/OUTPUT_STRIDES (input and output of the compute call)
 * and THREAD_LIMIT that MKLUtils sets; forward and backward are unscaled, as in MKL.
 */
#include <fftw3.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* DFTI configuration values and error classes (mkl_dfti.h). */
enum
{
    DFTI_NO_ERROR = 0,
    DFTI_MEMORY_ERROR = 1,
    DFTI_INVALID_CONFIGURATION = 2,
    DFTI_INCONSISTENT_CONFIGURATION = 3,
    DFTI_BAD_DESCRIPTOR = 5,
    DFTI_UNIMPLEMENTED = 6,
    DFTI_MKL_INTERNAL_ERROR = 7,
    DFTI_CONJUGATE_EVEN_STORAGE = 10,
    DFTI_INPUT_STRIDES = 12,
    DFTI_OUTPUT_STRIDES = 13,
    DFTI_PACKED_FORMAT = 21,
    DFTI_THREAD_LIMIT = 27,
    DFTI_REAL = 33,
    DFTI_SINGLE = 35,
    DFTI_COMPLEX_COMPLEX = 39,
    DFTI_CCE_FORMAT = 57
};

/* A descriptor: lengths slowest first; strides[0] is the offset of the first element. */
typedef struct
{
    int rank;
    int lengths[3];
    int inputStrides[4];
    int outputStrides[4];
    int threadLimit;
    int committed;
} Descriptor;

/* The FFTW planner is not thread-safe, and its thread count is global: plan under one lock. */
static pthread_mutex_t plannerLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t threadsOnce = PTHREAD_ONCE_INIT;

static void InitThreads(void) { fftwf_init_threads(); }

/* Vector maths */

void vsSub(int n, const float *a, const float *b, float *y)
{
    for (int i = 0; i < n; i++) y[i] = a[i] - b[i];
}

void vsMul(int n, const float *a, const float *b, float *y)
{
    for (int i = 0; i < n; i++) y[i] = a[i] * b[i];
}

/* n complex values as interleaved (real, imaginary) pairs; y may be a or b. */
void vcMul(int n, const float *a, const float *b, float *y)
{
    for (int i = 0; i < 2 * n; i += 2)
    {
        float re = a[i] * b[i] - a[i + 1] * b[i + 1];
        float im = a[i] * b[i + 1] + a[i + 1] * b[i];
        y[i] = re;
        y[i + 1] = im;
    }
}

void vcMulByConj(int n, const float *a, const float *b, float *y)
{
    for (int i = 0; i < 2 * n; i += 2)
    {
        float re = a[i] * b[i] + a[i + 1] * b[i + 1];
        float im = a[i + 1] * b[i] - a[i] * b[i + 1];
        y[i] = re;
        y[i + 1] = im;
    }
}

void vcConj(int n, const float *a, float *y)
{
    for (int i = 0; i < 2 * n; i += 2)
    {
        y[i] = a[i];
        y[i + 1] = -a[i + 1];
    }
}

/* One real magnitude per complex value. */
void vcAbs(int n, const float *a, float *y)
{
    for (int i = 0; i < n; i++) y[i] = hypotf(a[2 * i], a[2 * i + 1]);
}

void cblas_sscal(int n, float a, float *x, int incX)
{
    for (int i = 0; i < n; i++) x[(long)i * incX] *= a;
}

/* DFTI */

/* lengths: an array of dimension values, as MKLUtils passes it for every rank. */
int DftiCreateDescriptor(Descriptor **handle, int precision, int domain, int dimension, const int *lengths)
{
    *handle = NULL;
    if (precision != DFTI_SINGLE || domain != DFTI_REAL || dimension < 1 || dimension > 3) return DFTI_UNIMPLEMENTED;
    Descriptor *d = calloc(1, sizeof(Descriptor));
    if (d == NULL) return DFTI_MEMORY_ERROR;
    d->rank = dimension;
    for (int i = 0; i < dimension; i++)
    {
        if (lengths[i] < 1)
        {
            free(d);
            return DFTI_INVALID_CONFIGURATION;
        }
        d->lengths[i] = lengths[i];
    }
    *handle = d;
    return DFTI_NO_ERROR;
}

/* value holds an int, or for the stride parameters a pointer to rank + 1 ints. MKLUtils' float
   overload (a scale, never called) is answered as unimplemented. */
int DftiSetValue(Descriptor *d, int param, intptr_t value)
{
    if (d == NULL) return DFTI_BAD_DESCRIPTOR;
    d->committed = 0;
    switch (param)
    {
    case DFTI_CONJUGATE_EVEN_STORAGE:
        return (int)value == DFTI_COMPLEX_COMPLEX ? DFTI_NO_ERROR : DFTI_UNIMPLEMENTED;
    case DFTI_PACKED_FORMAT:
        return (int)value == DFTI_CCE_FORMAT ? DFTI_NO_ERROR : DFTI_UNIMPLEMENTED;
    case DFTI_INPUT_STRIDES:
    case DFTI_OUTPUT_STRIDES:
    {
        const int *strides = (const int *)value;
        int *target = param == DFTI_INPUT_STRIDES ? d->inputStrides : d->outputStrides;
        for (int i = 0; i <= d->rank; i++) target[i] = strides[i];
        return DFTI_NO_ERROR;
    }
    case DFTI_THREAD_LIMIT:
        d->threadLimit = (int)value;
        return (int)value < 0 ? DFTI_INVALID_CONFIGURATION : DFTI_NO_ERROR;
    default:
        return DFTI_UNIMPLEMENTED;
    }
}

/* The stand-in has no default strides: MKLUtils sets both. */
int DftiCommitDescriptor(Descriptor *d)
{
    if (d == NULL) return DFTI_BAD_DESCRIPTOR;
    if (d->inputStrides[d->rank] == 0 || d->outputStrides[d->rank] == 0) return DFTI_INCONSISTENT_CONFIGURATION;
    d->committed = 1;
    return DFTI_NO_ERROR;
}

/* Plans and runs one in-place transform on data: forward real to complex, or backward. */
static int Compute(Descriptor *d, float *data, int forward)
{
    if (d == NULL || !d->committed) return DFTI_BAD_DESCRIPTOR;
    fftwf_iodim dims[3];
    for (int i = 0; i < d->rank; i++)
    {
        dims[i].n = d->lengths[i];
        dims[i].is = d->inputStrides[i + 1];
        dims[i].os = d->outputStrides[i + 1];
    }
    /* A thread limit of 0 leaves the choice to the library: all processors. */
    int threads = d->threadLimit > 0 ? d->threadLimit : (int)sysconf(_SC_NPROCESSORS_ONLN);
    pthread_once(&threadsOnce, InitThreads);
    pthread_mutex_lock(&plannerLock);
    fftwf_plan_with_nthreads(threads);
    fftwf_plan plan = forward
        ? fftwf_plan_guru_dft_r2c(d->rank, dims, 0, NULL, data + d->inputStrides[0],
                                  (fftwf_complex *)data + d->outputStrides[0], FFTW_ESTIMATE)
        : fftwf_plan_guru_dft_c2r(d->rank, dims, 0, NULL, (fftwf_complex *)data + d->inputStrides[0],
                                  data + d->outputStrides[0], FFTW_ESTIMATE);
    pthread_mutex_unlock(&plannerLock);
    if (plan == NULL) return DFTI_MKL_INTERNAL_ERROR;
    fftwf_execute(plan);
    pthread_mutex_lock(&plannerLock);
    fftwf_destroy_plan(plan);
    pthread_mutex_unlock(&plannerLock);
    return DFTI_NO_ERROR;
}

int DftiComputeForward(Descriptor *d, float *data) { return Compute(d, data, 1); }

int DftiComputeBackward(Descriptor *d, float *data) { return Compute(d, data, 0); }

int DftiFreeDescriptor(Descriptor **handle)
{
    if (handle == NULL || *handle == NULL) return DFTI_BAD_DESCRIPTOR;
    free(*handle);
    *handle = NULL;
    return DFTI_NO_ERROR;
}

/* 1 when status belongs to errorClass; every status is its own class. */
int DftiErrorClass(int status, int errorClass) { return status == errorClass; }

const char *DftiErrorMessage(int status)
{
    switch (status)
    {
    case DFTI_NO_ERROR: return "DFTI_NO_ERROR";
    case DFTI_MEMORY_ERROR: return "DFTI_MEMORY_ERROR: not enough memory";
    case DFTI_INVALID_CONFIGURATION: return "DFTI_INVALID_CONFIGURATION: invalid configuration value";
    case DFTI_INCONSISTENT_CONFIGURATION: return "DFTI_INCONSISTENT_CONFIGURATION: strides not set";
    case DFTI_BAD_DESCRIPTOR: return "DFTI_BAD_DESCRIPTOR: descriptor missing or not committed";
    case DFTI_UNIMPLEMENTED: return "DFTI_UNIMPLEMENTED: configuration not supported by the FFTW stand-in";
    case DFTI_MKL_INTERNAL_ERROR: return "DFTI_MKL_INTERNAL_ERROR: FFTW could not plan the transform";
    default: return "DFTI: unknown error";
    }
}

