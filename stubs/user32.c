/* Stand-in for user32.dll on Linux: a message queue for each thread, keyed by its Linux thread
   id, with the calls that EosSdkThread makes. There are no windows. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define WM_QUIT 0x0012
#define WM_TIMER 0x0113
#define PM_REMOVE 0x0001
#define ERROR_INVALID_THREAD_ID 1444

typedef struct { int x; int y; } POINT;

typedef struct
{
	void *hwnd;
	unsigned int message;
	intptr_t wParam;
	intptr_t lParam;
	unsigned int time;
	POINT pt;
} MSG;

typedef struct Message { MSG msg; struct Message *next; } Message;

typedef struct Queue Queue;

typedef struct Timer { uintptr_t id; unsigned int elapse; int due; Queue *queue; struct Timer *next; } Timer;

struct Queue
{
	unsigned int threadId;
	sem_t wake;
	Message *head, *tail;
	Timer *timers;
	Queue *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Queue *queues;

static unsigned int NowMs(void)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (unsigned int) (now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

static Queue *Find(unsigned int threadId)
{
	for (Queue *queue = queues; queue; queue = queue->next)
		if (queue->threadId == threadId)
			return queue;
	return NULL;
}

/* The calling thread's queue, created on first use. Called with lock held. */
static Queue *Own(void)
{
	unsigned int threadId = (unsigned int) syscall(SYS_gettid);
	Queue *queue = Find(threadId);
	if (queue)
		return queue;
	queue = calloc(1, sizeof *queue);
	queue->threadId = threadId;
	sem_init(&queue->wake, 0, 0);
	queue->next = queues;
	queues = queue;
	return queue;
}

/* Takes the first posted message; with none, a due timer's WM_TIMER. Called with lock held. */
static int Take(Queue *queue, MSG *msg, int remove)
{
	Message *first = queue->head;
	if (first)
	{
		*msg = first->msg;
		if (remove)
		{
			queue->head = first->next;
			if (!queue->head)
				queue->tail = NULL;
			free(first);
		}
		return 1;
	}
	for (Timer *timer = queue->timers; timer; timer = timer->next)
		if (timer->due)
		{
			MSG tick = { 0 };
			tick.message = WM_TIMER;
			tick.wParam = (intptr_t) timer->id;
			tick.time = NowMs();
			*msg = tick;
			if (remove)
				timer->due = 0;
			return 1;
		}
	return 0;
}

int PeekMessageW(MSG *msg, void *hwnd, unsigned int min, unsigned int max, unsigned int removeMsg)
{
	pthread_mutex_lock(&lock);
	int found = Take(Own(), msg, removeMsg & PM_REMOVE);
	pthread_mutex_unlock(&lock);
	return found;
}

int PostThreadMessageW(unsigned int threadId, unsigned int message, intptr_t wParam, intptr_t lParam)
{
	pthread_mutex_lock(&lock);
	Queue *queue = Find(threadId);
	if (!queue)
	{
		pthread_mutex_unlock(&lock);
		errno = ERROR_INVALID_THREAD_ID;
		return 0;
	}
	Message *item = calloc(1, sizeof *item);
	item->msg.message = message;
	item->msg.wParam = wParam;
	item->msg.lParam = lParam;
	item->msg.time = NowMs();
	if (queue->tail)
		queue->tail->next = item;
	else
		queue->head = item;
	queue->tail = item;
	sem_post(&queue->wake);
	pthread_mutex_unlock(&lock);
	return 1;
}

/* The wait has no timeout, so it goes on through Mono's signals that restart system calls (its GC
   suspends). The one that does not, its abort of the thread at exit, ends it with -1. */
int GetMessageW(MSG *msg, void *hwnd, unsigned int min, unsigned int max)
{
	pthread_mutex_lock(&lock);
	Queue *queue = Own();
	while (!Take(queue, msg, 1))
	{
		pthread_mutex_unlock(&lock);
		if (sem_wait(&queue->wake) != 0 && errno == EINTR)
			return -1;
		pthread_mutex_lock(&lock);
	}
	pthread_mutex_unlock(&lock);
	return msg->message != WM_QUIT;
}

/* Marks its timer due every elapse ms; like Windows, due ticks that are not yet taken merge. */
static void *Tick(void *arg)
{
	Timer *timer = arg;
	for (;;)
	{
		unsigned int elapse = timer->elapse;
		struct timespec wait = { elapse / 1000, (long) (elapse % 1000) * 1000000 };
		nanosleep(&wait, NULL);
		pthread_mutex_lock(&lock);
		timer->due = 1;
		sem_post(&timer->queue->wake);
		pthread_mutex_unlock(&lock);
	}
	return NULL;
}

uintptr_t SetTimer(void *hwnd, uintptr_t id, unsigned int elapse, void *timerFunc)
{
	pthread_mutex_lock(&lock);
	Queue *queue = Own();
	Timer *timer = queue->timers;
	while (timer && timer->id != id)
		timer = timer->next;
	if (timer)
		timer->elapse = elapse;
	else
	{
		timer = calloc(1, sizeof *timer);
		timer->id = id;
		timer->elapse = elapse;
		timer->queue = queue;
		timer->next = queue->timers;
		queue->timers = timer;
		pthread_t thread;
		pthread_create(&thread, NULL, Tick, timer);
		pthread_detach(thread);
	}
	pthread_mutex_unlock(&lock);
	return id;
}

int TranslateMessage(const MSG *msg)
{
	return 0;
}

intptr_t DispatchMessageW(const MSG *msg)
{
	return 0;
}

int InSendMessage(void)
{
	return 0;
}
